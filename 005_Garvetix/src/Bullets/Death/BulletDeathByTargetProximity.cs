/*
 * Bullet death that kills a bullet once it comes within Proximity of its current target's center,
 * checked every fixed update; bullets without a target are left alone.
 */
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Death;

internal class BulletDeathByTargetProximity : BaseBulletDeath
{
	private readonly BulletDeathByTargetProximityRules _rules;

	public BulletDeathByTargetProximity(Bullet bullet, BulletDeathByTargetProximityRules rules) : base(bullet, rules)
	{
		this._rules = rules;
		base.FixedUpdateBucket = 4;
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		Vector2 targetLoc;
		if (this.Bullet.Target != null)
		{
			targetLoc = this.Bullet.Target.WorldCenter;
		}
		else
		{
			return;
		}
		float prox = this._rules.Proximity.GetValue(this.Bullet);
		// Squared distances avoid a square root; a proximity of 10 triggers inside a squared
		// distance of 100.
		if (this.Bullet.Physics.Location.DistanceSquaredTo(targetLoc) < prox.Squared())
		{
			base.Die(default(Vector2));
		}
	}
}
