/*
 * Pairs a buff type with an amount for a nebula type, and resolves the serialized ID to the loaded
 * BuffType when read.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;

namespace Garvetix.Nebulas;
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
internal class NebulaBuffRules
{
	[Serialize(Optional = false, Alias = "BuffType"), PortableHash]
	public ID<BuffType> BuffTypeID;

	public BuffType BuffType;

	[Serialize(Optional = false), PortableHash]
	public float BuffAmount;

	[GenericConstructorAttribute]
	protected NebulaBuffRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this, throwOnError: false, null);
		// Runs after ReflectiveRead, so BuffTypeID is filled in; BuffType is neither serialized
		// nor hashed.
		BuffType = GameApp.Rules.Buffs[BuffTypeID.ToString()];
	}
}
