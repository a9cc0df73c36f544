/*
 * Serialized settings for the damage pool, stored under the type name "DamagePool" and included in
 * the portable hash. AddComponents creates one BulletDamagePool per bullet and registers it only
 * in the ID dictionary, not in the bullet's component list.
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
	[SerialDerivedType(TypeName = "DamagePool")]
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BulletDamagePoolRules : BulletComponentRules
	{
		/// <summary>
		/// Required and buffable. It is evaluated against the bullet when the pool is created.
		/// </summary>
		[Serialize]
		[PortableHash]
		public BuffableInt Damage;

		public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
		{
			var comp = new BulletDamagePool(b, this);
			// Dictionary.Add throws if another component already uses this ID.
			components.Add(ID, comp);
		}
	}
}
