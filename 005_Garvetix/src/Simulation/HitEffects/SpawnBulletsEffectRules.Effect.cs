using Garvetix.Bullets;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Simulation.HitEffects
{
	internal partial class SpawnBulletsEffectRules
	{
		/// <summary>
		/// Spawns Count bullets at the hit point. Each leaves in a random direction within Arc
		/// (turned with the hit's direction), starts Distance out along it and flies off it by a
		/// random Spread. ScaleCount scales the count and ScaleHealth the bullets' health by the
		/// effect's scale; InheritVelocity gives them the hit's velocity. With RandomizeTarget
		/// they are not aimed at the hit's target.
		/// </summary>
		public override void DoEffect(HitEffectParams effectParams)
		{
			var sim = effectParams.Sim;
			var rand = sim.Rand;
			int count = rand.Int32(Count);
			if (ScaleCount)
			{
				count = (int)Mathx.Round(count * effectParams.EffectScale);
			}
			float healthFraction = ScaleHealth ? Mathx.Clamp(effectParams.EffectScale, 0f, 1f) : 1f;
			Vector2 inheritedVelocity = InheritVelocity ? effectParams.WorldVelocity : Vector2.Zero;
			var target = RandomizeTarget ? null : effectParams.Target;
			var targetShip = RandomizeTarget ? null : effectParams.TargetShip;

			for (int i = 0; i < count; i++)
			{
				Direction spawnDir = effectParams.WorldDirection + Arc.NearEdge + rand.Single(0f, Arc.Width);
				Vector2 location = effectParams.WorldPoint + Vector2.FromAngle(spawnDir.ToRadians()) * rand.Single(Distance);
				Direction flightDir = spawnDir + (float)rand.Angle(Spread);
				var bulletParams = new BulletParams(sim, effectParams.SourceShip, effectParams.SourcePart, effectParams.SourceShipRelativePoint,
					target, targetShip, location, flightDir, inheritedVelocity, effectParams.FrameOfReference, sim.LogicalTime, healthFraction);
				sim.Bullets.Add(new Bullet(Bullet, bulletParams, effectParams.Buffs, true));
			}
		}
	}
}
