/*
 * Fires BulletRules projectiles from the part's spawn point. It adds spread across a burst and,
 * when lead prediction is enabled, aims ahead of moving targets. Emit is called by the base
 * Emitter once per shot, with the shot's position in the burst.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Bullets;
using Garvetix.Bullets.Hits;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation.MediaEffects;
using Halfling.Timing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Random;
using Halfling;

namespace Garvetix.Ships.Parts.Weapons
{
	internal class BulletEmitter : Emitter
	{
		public BulletEmitterRules Rules{get;}
		
		public BulletEmitter(BulletEmitterRules rules) : base(rules)
		{
			this.Rules = rules;
		}
		public override bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc)
		{
			// The prediction uses the target's position and velocity, the spawn point, the ship
			// body's centre, linear and angular velocity, and the buffed bullet speed. When
			// considerDelay is set it also accounts for the current fire delay, and success
			// depends on that solve.
			if (Rules.TargetLeadPrediction)
			{
				return Algorithms.TryComputeAimLocation(target.DetWorldCenter, target.WorldVelocity, GetWorldSpawnLoc(), this.Ship.Physics.Body.WorldCenter, this.Ship.Physics.Body.LinearVelocity, this.Ship.Physics.Body.AngularVelocity, Rules.Bullet.Speed.GetValue(this.Part.Buffs), out aimLoc, out _, considerDelay ? (float)GetFireDelay() : 0f);
			}
			// Without prediction it aims straight at the target's current centre and always
			// succeeds.
			aimLoc = target.WorldCenter;
			return true;
		}
		protected override void Emit(float burstProgress)
		{
			Vector2 worldSpawnLoc = GetWorldSpawnLoc();
			Angle min = Rules.Spread.Min.GetValue(this.Part);
			Angle max = Rules.Spread.Max.GetValue(this.Part);
			// The ship body's velocity at the spawn point, passed to the bullet parameters twice.
			Vector2 spawnVel = this.Ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldSpawnLoc);
			ITarget fireTarget = GetFireTarget();
			// With EvenSpread the shots are spaced by burstProgress: a 3-shot burst with spread
			// -10..10 degrees fires at -10, 0 and 10, and a single shot fires at the midpoint.
			// Otherwise each shot takes a random angle in the range.
			BulletParams bulletParams = new BulletParams(Sim, this.Ship, this.Part, Location, fireTarget, GetShipTarget(), worldSpawnLoc, GetWorldSpawnDir() + (Rules.EvenSpread ? min + burstProgress * (max - min) : Rand.Angle(min, max)), spawnVel, spawnVel, Sim.LogicalTime, 1f);
			Bullet bullet = new Bullet(Rules.Bullet, bulletParams, this.Part.Buffs, true);
			Sim.Bullets.Add(bullet);
		}
	}
}
