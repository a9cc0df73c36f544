/*
 * Holds the serialized, hashed settings for a beam weapon. CreateComponent turns them into a
 * BeamEmitter, which carries the runtime behaviour. Range queries return the buffed Range. The
 * ideal range is interpolated between the ends of IdealRange according to where the target's
 * radius falls inside IdealRadius.
 */
using System.Collections.Generic;
using System.Numerics;
using Garvetix.Bullets.Hits;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Collections;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Serialization.Generic;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "BeamEmitter")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BeamEmitterRules : EmitterRules
	{
		[Serialize, PortableHash]
		public BuffableFloat Range;
		[Serialize(Optional = true), PortableHash]
		public BuffableFloat? StretchRange;
		[Serialize(Optional = true), PortableHash]
		public Range<BuffableFloat>? IdealRange;
		[Serialize(Optional = true), PortableHash]
		public Range<BuffableFloat> IdealRadius;
		[Serialize(Optional = true), PortableHash]
		public bool ClipRangeToTarget;
		[Serialize(Optional = true, ReadContentOnly = true), PortableHash]
		public readonly ShieldCollisionRules ShieldCollisions = new();
		[Serialize(Optional = true), PortableHash]
		public bool SourceShipCollisions = true;
		[Serialize(Optional = true), PortableHash]
		public bool PenetratesStructure = true;
		[Serialize(Optional = true), PortableHash]
		public Range<BuffableFloat>? RandomOffsetRadius;
		[Serialize(Optional = true), PortableHash]
		public float Width;
		[Serialize(Optional = true), PortableHash]
		public HitRules HitOperational;
		[Serialize(Optional = true), PortableHash]
		public HitRules HitShield;
		[Serialize(Optional = true), PortableHash]
		public HitRules HitStructural;
		[Serialize(Optional = true), PortableHash]
		public HitRules HitNothing;
		[Serialize(Optional = true), PortableHash]
		public BuffableTime Duration;
		[Serialize(Optional = true), PortableHash]
		public BuffableTime HitInterval;
		[Serialize(Optional = true), PortableHash]
		public bool KeepLengthWhenHitNothing;
		[Serialize(Optional = true), PortableHash]
		public Range<float> AmmoUsageScaleOverRange = 1f;
		[Serialize(Optional = true), PortableHash]
		public Range<float> HitEffectsScaleOverRange = 1f;
		[Serialize(Optional = true), PortableHash]
		public Range<float> ValueOverRange = 1f;
		[Serialize(Optional = true)]
		public Range<float> MediaEffectsScaleOverRange = 1f;
		[Serialize(Optional = true), PortableHash]
		public bool InvertRangeScaling;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? EffectsScaleFactor;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? ValueScaleFactor;
		[Serialize(Optional = true), PortableHash]
		public bool UpdateScaleFactorsPerEmit;
		[Serialize(Optional = true), PortableHash]
		public Range<float> AmmoUsageScaleOverRampUp = new Range<float>(0f, 1f);
		[Serialize(Optional = true), PortableHash]
		public Range<float> HitEffectsScaleOverRampUp = new Range<float>(0f, 1f);
		[Serialize(Optional = true), PortableHash]
		public Range<float> ValueOverRampUp = new Range<float>(0f, 1f);
		[Serialize(Optional = true)]
		public Range<float> MediaEffectsScaleOverRampUp = new Range<float>(0f, 1f);
		[Serialize(Optional = true), PortableHash]
		public BuffableTime RampUpTime;
		[Serialize(Optional = true), PortableHash]
		public bool RequireHitForRampUp;
		[Serialize(Optional = true), PortableHash]
		public Time InitHitLengthResetDelay;
		[Serialize(Optional = true)]
		public MultiMediaEffectRules BeamMediaEffects;
		[GenericConstructor]
		protected BeamEmitterRules(GenericSerialReader reader) : base(reader)
		{
		}
		public override PartComponent CreateComponent()
		{
			return new BeamEmitter(this);
		}
		public override float GetRange(IDictionary<BuffType, float> buffs)
		{
			return Range.GetValue(buffs);
		}
		public override float GetIdealRange(float targetRadius, IDictionary<BuffType, float> buffs)
		{
			if (!IdealRange.HasValue)
			{
				return Range.GetValue(buffs);
			}
			// t is the target radius's position inside IdealRadius, with both ends resolved
			// against the given buffs. For example, with IdealRadius 10..50 and target radius 30,
			// t is 0.5.
			float t = Mathx.InverseLerp(IdealRadius.Min.GetValue(buffs), IdealRadius.Max.GetValue(buffs), targetRadius);
			// Maps t onto the buffed IdealRange ends. For example, with IdealRange 200..400 and t
			// 0.5 the result is 300.
			return Mathx.Lerp(IdealRange.Value.Min.GetValue(buffs), IdealRange.Value.Max.GetValue(buffs), t);
		}
	}
}
