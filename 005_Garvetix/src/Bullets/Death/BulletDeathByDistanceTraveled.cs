/*
 * Tracks how far a bullet may still travel before this death rule applies, together with the last
 * bullet location seen. The constructor seeds that budget, and both values are serialized and fed
 * into the integrity hash.
 */
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Game.Multiplayer;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Bullets.Death;

internal class BulletDeathByDistanceTraveled : BaseBulletDeath
{

	[Serialize] private Vector2 _lastBulletLoc;

	[Serialize(Alias = "_distanceRemaining")]
	public float DistanceRemaining { get; set; }

	public BulletDeathByDistanceTraveled(SimRoot sim, Bullet bullet, BulletDeathByDistanceTraveledRules rules) : base(bullet, rules)
	{
		// With a Distance range, the budget is drawn at random between its min and max, both
		// buffed for this bullet; otherwise it is the bullet's own buffed Range.
		if(rules.Distance.HasValue)
			DistanceRemaining = sim.Rand.Single(rules.Distance.Value.Min.GetValue(bullet), rules.Distance.Value.Max.GetValue(bullet));
		else
			DistanceRemaining = bullet.Rules.Range.GetValue(bullet.Buffs);
		_lastBulletLoc = bullet.Location;
		FixedUpdateBucket = 4; // Bullet updates
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		DistanceRemaining.GetIntegrityHash(iHash);
		_lastBulletLoc.GetIntegrityHash(iHash);
	}
}
