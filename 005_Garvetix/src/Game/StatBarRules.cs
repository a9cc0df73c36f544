/*
 * Describes one build editor stat bar: a name, an icon, an optional number format, links to stats
 * and scaling settings.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class StatBarRules
{
	[Serialize]
	public KeyString NameKey;

	[Serialize]
	public ISprite Icon;

	[Serialize(Optional = true)]
	public string NumberFormat;

	/// <summary>
	/// Both stat IDs are nullable, so either one may be absent.
	/// </summary>
	[Serialize(Optional = true)]
	public ID<PartStatRules>? RecommendedStat;

	[Serialize(Optional = true)]
	public ID<PartStatRules>? ProvidedStat;

	[Serialize(Optional = true)]
	public bool AddCrewToProvidedStat;

	[Serialize(Optional = true)]
	public bool RoundUp;

	/// <summary>
	/// Optional, with initializer defaults of 1.2 here and 1 for BlocksPerValue below.
	/// </summary>
	[Serialize(Optional = true)]
	public float IdealExtraSpaceFactor = 1.2f;

	[Serialize(Optional = true)]
	public float BlocksPerValue = 1f;
}
