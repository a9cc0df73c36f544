/*
 * Serialized settings for the penetrating hit, stored under the type name "PenetratingHit" and
 * included in the portable hash. They set the starting budget, which target kinds the bullet may
 * pass through, how strongly each kind drains the budget, and which HitRules apply on first
 * contact, during penetration and on finishing a part. AddComponents creates one
 * BulletPenetratingHit per bullet and registers it by ID and in the bullet's component list.
 */
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Bullets;
using Garvetix.Bullets.Physics;
using Garvetix.Bullets.Hits;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Physics2D;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Garvetix.Ships.Parts.Defenses;

namespace Garvetix.Bullets.Hits
{
	[SerialDerivedType(TypeName = "PenetratingHit")]
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BulletPenetratingHitRules : BulletComponentRules
	{
		/// <summary>
		/// The starting penetration budget. The component clamps it to at least float.Epsilon.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat Penetration;

		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat? PenetrationSpeed;

		/// <summary>
		/// When one of these flags is false, a hit on that kind of target zeroes the budget and
		/// stops the bullet.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool PenetratesOperational = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool PenetratesStructural = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool PenetratesShields = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool PenetratesFriendlies;

		[Serialize(Optional = true)]
		[PortableHash]
		public Time? SourceShipCollisionDelay;

		[Serialize(Optional = true)]
		[PortableHash]
		public Time? SourcePartCollisionDelay;

		/// <summary>
		/// Each factor multiplies the resistance drained from the budget. 1 drains the full
		/// resistance, and 0.5 drains half of it.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float OperationalPenetrationFactor = 1f;

		[Serialize(Optional = true)]
		[PortableHash]
		public float StructuralPenetrationFactor = 1f;

		[Serialize(Optional = true)]
		[PortableHash]
		public float ShieldPenetrationFactor = 1f;

		/// <summary>
		/// Optional ID of another component whose Factor multiplies this component's own Factor.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<BulletComponentRules>? FactorEffectsWith;

		/// <summary>
		/// Readonly and created up front, so this field is never null.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		[PortableHash]
		public readonly ShieldCollisionRules ShieldCollisions = new ShieldCollisionRules();

		/// <summary>
		/// First contact with a part type uses the Hit rules, and later parts of the same type use
		/// the Penetrating or FinishedPenetrating rules.
		/// </summary>
		[Serialize]
		[PortableHash]
		public HitRules HitOperational;

		[Serialize]
		[PortableHash]
		public HitRules HitStructural;

		[Serialize]
		[PortableHash]
		public HitRules PenetratingOperational;

		[Serialize]
		[PortableHash]
		public HitRules PenetratingStructural;

		[Serialize]
		[PortableHash]
		public HitRules FinishedPenetratingOperational;

		[Serialize]
		[PortableHash]
		public HitRules FinishedPenetratingStructural;

		[Serialize]
		[PortableHash]
		public HitRules HitShield;

		[Serialize(Optional = true)]
		[PortableHash]
		public HitRules HitFriendly;

		/// <summary>
		/// When set, structural parts get hit effects without the CanBeDamagedBy check.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool HitsFriendlyStructure;

		public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
		{
			var comp = new BulletPenetratingHit(b, this);
			components.Add(ID, comp);
			b.Components.Add(comp);
		}
	}
}
