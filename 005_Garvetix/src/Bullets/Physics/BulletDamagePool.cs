/*
 * Holds a bullet's remaining damage as an integer, starting from the rules' Damage value for that
 * bullet. The setter clamps at zero, so subtracting 30 from 20 leaves 0 rather than -10.
 */
using System.Linq;
using Garvetix.Bullets;
using Garvetix.Data;
using Garvetix.Ships;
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

namespace Garvetix.Bullets.Physics
{
	internal class BulletDamagePool : BaseBulletComponent
	{
		public BulletDamagePool(Bullet b, BulletDamagePoolRules rules)
			: base(b)
		{
			// Assigning through the property clamps a negative configured damage to 0 as well.
			DamageRemaining = rules.Damage.GetValue(b);
		}

		public int DamageRemaining
		{
			get => p_damageRemaining;
			set => p_damageRemaining = value.Max(0);
		}

		private int p_damageRemaining;
	}
}
