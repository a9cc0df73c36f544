/*
 * Bullet death by timeout: the remaining lifetime is chosen at spawn and reduced every fixed
 * update until it reaches zero.
 */
using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Death;

internal class BulletDeathByLifetime : BaseBulletDeath
{
	[Serialize(Alias = "_lifetimeRemaining")]
	public float LifetimeRemaining { get; set; }

	public BulletDeathByLifetime(SimRoot sim, Bullet bullet, BulletDeathByLifetimeRules rules) : base(bullet, rules)
	{
		if (rules.Lifetime.HasValue)
		{
			// A random lifetime between the buffed Min and Max, drawn from the simulation's
			// generator.
			this.LifetimeRemaining = sim.Rand.Single(rules.Lifetime.Value.Min.GetValue(bullet), rules.Lifetime.Value.Max.GetValue(bullet));
		}
		else
		{
			// Without Lifetime, the bullet lives as long as it takes to cover its range at its
			// speed; range 600 and speed 300 give 2.
			this.LifetimeRemaining = bullet.Rules.Range.GetValue(bullet.Buffs) / bullet.Rules.Speed.GetValue(bullet.Buffs);
		}
		base.FixedUpdateBucket = 4;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		this.LifetimeRemaining.GetIntegrityHash(iHash);
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// The subtraction goes through Time and the result is converted back to float.
		this.LifetimeRemaining = (float)((Time)this.LifetimeRemaining - fixedUpdater.Interval);
		if (this.LifetimeRemaining <= 0f)
		{
			base.Die(default(Vector2));
		}
	}
}
