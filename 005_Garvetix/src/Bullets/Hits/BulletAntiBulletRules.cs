/*
 * Serialized settings for the anti-bullet component, stored under the type name "AntiBullet" and
 * included in the portable hash. AddComponents creates one BulletAntiBullet per bullet and
 * registers it both by this rules' ID and in the bullet's component list.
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
using Garvetix.Bullets.Targeting;

namespace Garvetix.Bullets.Hits
{
	[SerialDerivedType(TypeName = "AntiBullet")]
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BulletAntiBulletRules : BulletComponentRules
	{
		/// <summary>
		/// Optional ID of another component on the same bullet whose Factor scales this hit. The
		/// constructor looks that component up, so it must be added before this one.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<BulletComponentRules>? FactorEffectsWith;

		/// <summary>
		/// Left null, any BulletTargetable is hit. Otherwise the bullet is hit only if it matches
		/// these categories.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<BulletTargetableRules>[] HitsBulletCategories;

		[Serialize]
		[PortableHash]
		public HitRules HitBullet;

		public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
		{
			var comp = new BulletAntiBullet(b, this);
			// Dictionary.Add throws if another component was already registered under the same ID.
			components.Add(ID, comp);
			b.Components.Add(comp);
		}
	}
}
