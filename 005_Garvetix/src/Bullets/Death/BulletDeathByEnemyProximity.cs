/*
 * Bullet death that fires once a bullet has spent enough time near hostile ships or bullets. After
 * a start delay, it searches a circle of Range around the bullet every Interval. A hit adds
 * AccumulateRate to an accumulator, a miss subtracts DeaccumulateRate down to zero, and reaching
 * AccumulateThreshold kills the bullet. The same accumulator feeds a factor that other components
 * read.
 */
using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Death;

internal class BulletDeathByEnemyProximity : BaseBulletDeath, IBulletComponentFactor
{
	private readonly BulletDeathByEnemyProximityRules _rules;

	[Serialize(Optional = true)]
	private Time _intervalRemaining;

	[Serialize(Optional = true)]
	private float _accumulator;

	float IBulletComponentFactor.Factor
	{
		get
		{
			// Maps progress toward the threshold into OutputFactorRange; for example, threshold 2,
			// accumulator 1 and range 0 to 1 give 0.5.
			float factor = Mathx.InverseLerp(0f, this._rules.AccumulateThreshold.GetValue(this.Bullet), this._accumulator);
			return Mathx.Lerp(this._rules.OutputFactorRange, factor);
		}
	}

	public BulletDeathByEnemyProximity(Bullet bullet, BulletDeathByEnemyProximityRules rules) : base(bullet, rules)
	{
		this._rules = rules;
		this._intervalRemaining = rules.Interval.GetValue(bullet);
		base.FixedUpdateBucket = 4;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		this._intervalRemaining.GetIntegrityHash(iHash);
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// Until StartDelay has passed since spawn, the interval countdown stays frozen.
		if (base.Sim.LogicalTime - this.Bullet.SpawnedAt < this._rules.StartDelay.GetValue(this.Bullet))
		{
			return;
		}
		this._intervalRemaining -= fixedUpdater.Interval;
		if (this._intervalRemaining <= 0f)
		{
			float range = this._rules.Range.GetValue(this.Bullet);
			Circle searchArea;
			searchArea = new Circle(this.Bullet.Physics.Location, range);
			// Short-circuits: the bullet search runs only when ship detection is off or found
			// nothing.
			if ((this._rules.DetectsShips && this.DetectShips(searchArea)) || (this._rules.DetectsBullets && this.DetectBullets(searchArea)))
			{
				this._accumulator += this._rules.AccumulateRate.GetValue(this.Bullet);
			}
			else
			{
				// Clamped at zero so that a long run of misses cannot build up a deficit.
				this._accumulator = Mathx.Max(this._accumulator - this._rules.DeaccumulateRate.GetValue(this.Bullet), 0f);
			}
			if (this._accumulator >= this._rules.AccumulateThreshold.GetValue(this.Bullet))
			{
				base.Die(default(Vector2));
			}
			// The countdown restarts at the full interval; any overshoot below zero is dropped.
			this._intervalRemaining = this._rules.Interval.GetValue(this.Bullet);
		}
	}

	private bool DetectShips(Circle searchArea)
	{
		// A ship counts only if the bullet has a source ship and the ship is hostile to it, or if
		// it is the bullet's target and can be damaged by the source; sourceless bullets never
		// detect ships.
		return base.Sim.Ships.HasIntersectingWith(searchArea, true, false, ship => this.Bullet.SourceShip != null && (ship.IsEnemiesWith(this.Bullet.SourceShip) || (this.Bullet.TargetShip == ship && ship.CanBeDamagedBy(this.Bullet.SourceShip, this.Bullet.TargetShip))));
	}

	private bool DetectBullets(Circle searchArea)
	{
		using TempList<Geo<Targeting.BulletTargetable, Vector2>> tempList = TempList<Geo<Targeting.BulletTargetable, Vector2>>.Alloc();
		base.Sim.Bullets.TargetableBullets.FindIntersectsWith(searchArea, tempList);
		for (int i = 0; i < tempList.Count; i++)
		{
			Targeting.BulletTargetable targetableBullet = tempList[i].Object;
			// Skips bullets the source ship should not target and, when categories are set,
			// bullets outside them; the first bullet that passes ends the search with true.
			if ((this.Bullet.SourceShip != null && !targetableBullet.Bullet.ShouldBeTargetedBy(this.Bullet.SourceShip)) || (this._rules.DetectsBulletCategories != null && !targetableBullet.MatchesCategories(this._rules.DetectsBulletCategories)))
			{
				continue;
			}
			return true;
		}
		return false;
	}
}
