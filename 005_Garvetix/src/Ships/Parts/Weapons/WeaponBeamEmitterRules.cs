/*
 * Serialized rules for a beam emitter, holding its range, its optional ideal range, its rules for
 * each hit kind, its timing and its beam visuals, plus the factory that builds a
 * WeaponBeamEmitter.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Weapons
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Beam")]
	[ReflectivePortableHashing(Explicit = true)]
	class WeaponBeamEmitterRules : WeaponEmitterRules
	{
		[Serialize(Optional = true, ReadContentOnly = true), PortableHash]
		public readonly ShieldCollisionRules ShieldCollisions = new ShieldCollisionRules();

		[Serialize, PortableHash]
		public BuffableFloat Range;
		/// <summary>
		/// When unset, GetIdealRange returns the full Range and IdealRadius is not used.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public Range<BuffableFloat>? IdealRange;
		[Serialize(Optional = true), PortableHash]
		public Range<BuffableFloat> IdealRadius;

		[Serialize, PortableHash]
		public HitRules HitOperational;
		[Serialize, PortableHash]
		public HitRules HitShield;
		[Serialize, PortableHash]
		public HitRules HitStructural;

		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		public class HitRules
		{
			/// <summary>
			/// Only HitEffects enters the portable hash; MediaEffects here and BeamMediaEffects
			/// below are serialized but not hashed.
			/// </summary>
			[Serialize(Optional = true), PortableHash]
			public MultiHitEffectRules HitEffects;
			[Serialize(Optional = true)]
			public MultiMediaEffectRules MediaEffects;
		}

		/// <summary>
		/// A positive buffed Duration makes the emitter fire continuous beams; otherwise each Emit
		/// is an instant beam. HitInterval is the time between hits while a continuous beam runs.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public BuffableTime Duration;
		[Serialize(Optional = true), PortableHash]
		public BuffableTime HitInterval;
		[Serialize]
		public MultiMediaEffectRules BeamMediaEffects;

		public override WeaponEmitter CreateEmitter(BaseEmitterWeapon weapon) => new WeaponBeamEmitter(this, weapon);

		public override float GetRange(IDictionary<BuffType, float> buffs) => Range.GetValue(buffs);

		/// <summary>
		/// Maps the target radius into the ideal range by interpolation. With IdealRadius 10 to 50
		/// and a target radius of 30 the factor is 0.5, so an IdealRange of 100 to 200 yields 150.
		/// </summary>
		public override float GetIdealRange(float targetRadius, IDictionary<BuffType, float> buffs)
		{
			if (!IdealRange.HasValue)
				return Range.GetValue(buffs);
			float lerp = Mathx.InverseLerp(IdealRadius.Min.GetValue(buffs), IdealRadius.Max.GetValue(buffs), targetRadius);
			return Mathx.Lerp(
				IdealRange.Value.Min.GetValue(buffs),
				IdealRange.Value.Max.GetValue(buffs),
				lerp
				);
		}
	}
}
