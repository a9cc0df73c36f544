/*
 * Serialized settings for target homing, stored under the type name "TargetHoming" and included in
 * the portable hash. They cover the turn rate, start delay, avoidance ray distance and which kinds
 * of obstacle are avoided. AddComponents creates one BulletTargetHoming per bullet and registers
 * it by ID and in the bullet's component list.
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

namespace Garvetix.Bullets.Physics
{
	[SerialDerivedType(TypeName = "TargetHoming")]
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BulletTargetHomingRules : BulletComponentRules
	{
		[Serialize]
		[PortableHash]
		public BuffableAngle TurnVelocity;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool ModifiesLinearVelocity;

		/// <summary>
		/// Evaluated against the bullet once, when the component is constructed.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime Delay;

		/// <summary>
		/// A value of 0 or less turns avoidance off entirely.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float AvoidanceRaycastDistance;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool TargetLeadPrediction;

		[Serialize(Optional = true)]
		[PortableHash]
		public float VelocityCompensation;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool AvoidsEnemies;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool AvoidsFriendlies = true;

		/// <summary>
		/// True by default, which adds category C01 to the avoidance rays.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool AvoidsOperational = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool AvoidsJunk;

		/// <summary>
		/// False by default. When set, it adds category C02 to the avoidance rays.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool AvoidsStructural;

		public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
		{
			var comp = new BulletTargetHoming(b, this);
			components.Add(ID, comp);
			b.Components.Add(comp);
		}
	}
}
