/*
 * Holds a homing bullet's start delay and its obstacle-avoidance steering. The delay comes from
 * the rules, the component runs in fixed-update bucket -2, and only the remaining delay feeds the
 * integrity hash. ModifyDirectionForAvoidance casts rays fanned out from the intended flight
 * direction in widening rings and takes the first ring with a clear ray.
 */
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
using Garvetix.Bullets.Physics;
using Garvetix.Bullets.Hits;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Bullets.Physics
{
	internal partial class BulletTargetHoming : BaseBulletComponent
	{
		public BulletTargetHoming(Bullet bullet, BulletTargetHomingRules rules)
			: base(bullet)
		{
			_rules = rules;
			_delayRemaining = rules.Delay.GetValue(bullet);
			base.FixedUpdateBucket = -2;
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			_delayRemaining.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Returns true with the direction unchanged when avoidance is off. Returns false when all
		/// eight rays are blocked. AvoidsOperational adds C01 and AvoidsStructural adds C02, and
		/// with neither set the category mask is empty.
		/// </summary>
		private bool ModifyDirectionForAvoidance(Vector2 bulletLoc, Direction bulletRot, ref Direction flightDir)
		{
			if (_rules.AvoidanceRaycastDistance <= 0f)
			{
				return true;
			}

			var categories = default(Category);
			if (_rules.AvoidsOperational)
			{
				categories |= Category.C01;
			}

			if (_rules.AvoidsStructural)
			{
				categories |= Category.C02;
			}

			foreach (var angles in RAYCAST_ANGLES)
			{
				Direction? bestDirection = null;
				// Within a ring, the clear ray closest to the bullet's facing wins. For a flight
				// direction of 0° and a facing of 30° with the straight ray blocked, +45° is 15°
				// away and -45° is 75° away, so +45° is chosen if it is clear.
				Angle bestDiffAngle = (Angle)float.MaxValue;
				foreach (var angle in angles)
				{
					var rayDirection = flightDir + (float)angle;
					var angleToRot = rayDirection.AngularDistanceTo(bulletRot);
					if ((float)angleToRot < (float)bestDiffAngle
						&& !IsAvoidanceRayBlocked(bulletLoc, rayDirection, categories))
					{
						bestDirection = rayDirection;
						bestDiffAngle = angleToRot;
					}
				}

				if (bestDirection.HasValue)
				{
					flightDir = bestDirection.Value;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Rings are ordered by how far they turn from the flight direction, ending with a full
		/// reversal at 180°.
		/// </summary>
		private static readonly Angle[][] RAYCAST_ANGLES = new Angle[][]
		{
			new Angle[] { Angle.FromDegrees(0f) },
			new Angle[] { Angle.FromDegrees(45f), Angle.FromDegrees(-45f) },
			new Angle[] { Angle.FromDegrees(90f), Angle.FromDegrees(-90f) },
			new Angle[] { Angle.FromDegrees(135f), Angle.FromDegrees(-135f) },
			new Angle[] { Angle.FromDegrees(180f) },
		};

		private readonly BulletTargetHomingRules _rules;

		[Serialize]
		private Time _delayRemaining;
	}
}
