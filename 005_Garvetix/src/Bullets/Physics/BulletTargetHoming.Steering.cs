using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Bullets.Physics
{
	/// <summary>
	/// The steering: after the delay, the bullet turns toward its target at the rules' turn
	/// velocity, around what it should avoid.
	/// </summary>
	internal partial class BulletTargetHoming
	{
		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			if (_delayRemaining > Time.Zero)
			{
				_delayRemaining -= fixedUpdater.Interval;
				return;
			}

			var target = Bullet.Target;
			if (target == null || !target.ExistsInSim(Sim))
				return;

			var physics = Bullet.Physics;
			Vector2 loc = physics.Location;
			Vector2 aim = target.DetWorldCenter;
			Vector2 frame = physics.FrameOfReference;
			if (_rules.TargetLeadPrediction)
			{
				// Aims where the target will be when a bullet of this speed gets there.
				float speed = (physics.LinearVelocity - frame).Length;
				if (speed > 0f)
					aim += (target.WorldVelocity - frame) * (loc.DistanceTo(aim) / speed);
			}

			Direction rotation = physics.Rotation;
			Direction flightDir = loc.DirectionTo(aim);
			ModifyDirectionForAvoidance(loc, rotation, ref flightDir);

			float maxTurn = (float)_rules.TurnVelocity.GetValue(Bullet) * (float)fixedUpdater.Interval;
			Direction newRotation = rotation.RotateToward(flightDir, maxTurn);
			physics.Rotation = newRotation;

			if (_rules.ModifiesLinearVelocity)
			{
				// The velocity relative to the frame of reference turns with the bullet and keeps
				// its speed.
				float speed = (physics.LinearVelocity - frame).Length;
				physics.LinearVelocity = frame + Vector2.FromAngle(newRotation) * speed;
			}
		}

		/// <summary>
		/// Whether a ray of the rules' avoidance distance from <paramref name="bulletLoc"/> in
		/// <paramref name="rayDirection"/> hits a fixture of <paramref name="categories"/> on a
		/// ship the rules say to avoid (enemies, friendlies, junk, judged against the bullet's
		/// source ship). The bullet's target is never in the way.
		/// </summary>
		private bool IsAvoidanceRayBlocked(Vector2 bulletLoc, Direction rayDirection, Category categories)
		{
			if (categories == default)
				return false;

			bool blocked = false;
			Vector2 end = bulletLoc + Vector2.FromAngle(rayDirection) * _rules.AvoidanceRaycastDistance;
			Sim.PhysicsWorld.RayCast((fixture, point, normal, fraction) =>
			{
				if ((fixture.CollisionCategories & categories) == default)
					return -1f;
				if (fixture.Body.UserData is not Ship ship || ship == Bullet.TargetShip)
					return -1f;

				bool avoid = ship.IsJunk ? _rules.AvoidsJunk
					: Bullet.SourceShip != null && ship.IsEnemiesWith(Bullet.SourceShip) ? _rules.AvoidsEnemies
					: _rules.AvoidsFriendlies;
				if (!avoid)
					return -1f;

				blocked = true;
				return 0f;
			}, bulletLoc, end);
			return blocked;
		}
	}
}
