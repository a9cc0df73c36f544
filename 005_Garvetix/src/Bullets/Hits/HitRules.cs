/*
 * Describes what one kind of hit does: hit and media effects, each with a buffable scale. It also
 * sets whether effects are reduced by penetration, whether the bullet bounces, an optional frame
 * of reference, and an offset.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Hits;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[TrackMultipleReferences]
internal class HitRules
{
	/// <summary>
	/// Because hashing is explicit, the two scales and MediaEffects lack PortableHash and do not
	/// change the portable hash.
	/// </summary>
	[Serialize(Optional = true)]
	public BuffableFloat HitEffectsScale = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	public MultiHitEffectRules HitEffects;

	[Serialize(Optional = true)]
	public BuffableFloat MediaEffectsScale = 1f;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules MediaEffects;

	[Serialize(Optional = true)] [PortableHash]
	public bool ReduceEffectsByPenetration;

	[Serialize(Optional = true)] [PortableHash]
	public bool Bounce;

	[Serialize(Optional = true)] [PortableHash]
	public BulletFrameOfReference? FrameOfReference;

	[Serialize(Optional = true)] [PortableHash]
	public Vector2 Offset;
};
