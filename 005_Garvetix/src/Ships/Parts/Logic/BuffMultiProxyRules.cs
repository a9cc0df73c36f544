/*
 * Serialized settings for BuffMultiProxyHandler: the incoming buff types and outgoing provider
 * components that define linked parts, and the component ID to collect from those parts.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Data;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;
using System.Reflection;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BuffMultiProxyRules
{
	/// <summary>
	/// This field has no Serialize attribute, so the reflective read skips it. The constructor
	/// fills it from buff type names instead.
	/// </summary>
	[PortableHash]
	public BuffType[] IncomingBuffTypes;
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>[] OutgoingBuffProviders;
	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> ComponentID;
	
	[GenericConstructor]
	public BuffMultiProxyRules(GenericSerialReader reader, ProgressTracker pt)
	{
		reader.ReflectiveRead(this, progressTracker: pt);
		// When the key is absent, IncomingBuffTypes stays null and the handler ignores incoming
		// providers.
		if (!reader.HasValueAt("IncomingBuffTypes"))
		{
			return;
		}
		string[] buffTypeNames = reader.ReadFromPath<string[]>("IncomingBuffTypes", (ReadFlags)0, (ProgressTracker)null, (MemberInfo)null);
		IncomingBuffTypes = new BuffType[buffTypeNames.Length];
		for (int i = 0; i < buffTypeNames.Length; i++)
		{
			// Each name is looked up in the game's buff table, keeping the order in which the
			// names were read.
			IncomingBuffTypes[i] = GameApp.Rules.Buffs[buffTypeNames[i]];
		}
	}
}
