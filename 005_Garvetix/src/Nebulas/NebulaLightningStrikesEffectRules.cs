#nullable enable
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Nebulas;
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true), SerialDerivedType(TypeName = "LightningStrikes")]
internal partial class NebulaLightningStrikesEffectRules : NebulaActiveEffectRules
{
	/// <summary>
	/// Per-tile chance of a strike each tick.
	/// </summary>
	[Serialize(Optional = false), PortableHash]
	public float LightningChancePerTilePerTick;

	/// <summary>
	/// The distance from the ship at which a strike starts is chosen within this range.
	/// </summary>
	[Serialize(Optional = false), PortableHash]
	public Range<float> OriginDistanceFromShip;

	/// <summary>
	/// HitEffects is part of the hash; MediaEffects is not, as it only changes what is shown and
	/// heard.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public MultiHitEffectRules? HitEffects;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? MediaEffects;
}
