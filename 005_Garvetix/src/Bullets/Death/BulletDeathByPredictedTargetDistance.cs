/*
 * Bullet death after a distance predicted from where the bullet should meet its target. The
 * distance starts as NaN and is computed once, when the component activates. The bullet's location
 * at construction is stored, serialized and hashed with it.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Garvetix.Bullets.Death;

internal class BulletDeathByPredictedTargetDistance : BaseBulletDeath
{
    [Serialize(Alias = "_distanceRemaining")]
    public float DistanceRemaining { get; set; }

    private readonly BulletDeathByPredictedTargetDistanceRules _rules;

    [Serialize]
    private Vector2 _lastBulletLoc;

    public BulletDeathByPredictedTargetDistance(Bullet bullet, BulletDeathByPredictedTargetDistanceRules rules) : base(bullet, rules)
    {
        this._rules = rules;
        // NaN means not computed yet; a deserialized value that is not NaN keeps activation from
        // recomputing it.
        this.DistanceRemaining = float.NaN;
        this._lastBulletLoc = bullet.Location;
        this.FixedUpdateBucket = 4;
    }

    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        this.DistanceRemaining.GetIntegrityHash(iHash);
        this._lastBulletLoc.GetIntegrityHash(iHash);
    }

    protected override void OnComponentActivated()
    {
        if (float.IsNaN(this.DistanceRemaining))
        {
            ITarget target = this.Bullet.Target;
            if (target != null && target.ExistsInSim(this.Sim))
            {
                float bulletSpeed = this.Bullet.Rules.Speed.GetValue(this.Bullet);
                // Solves for impact time from the target's center and velocity and the bullet's
                // location, frame of reference and speed; with no solution the distance stays NaN.
                if (Algorithms.TryComputeImpactTime(target.DetWorldCenter, target.WorldVelocity, this.Bullet.Location, this.Bullet.Physics.FrameOfReference, bulletSpeed, out var impactTime))
                {
                    // The distance is the current velocity's length times impact time plus a
                    // random offset; for example, speed 200 and 1.5 give 300 before the offset.
                    float originDistance = this.Bullet.Physics.LinearVelocity.Length * impactTime;
                    this.DistanceRemaining = originDistance + base.Sim.Rand.Single(this._rules.RandomOffset.Min.GetValue(this.Bullet), this._rules.RandomOffset.Max.GetValue(this.Bullet));
                }
            }
            if (float.IsNaN(this.DistanceRemaining))
            {
                // With no target, a target gone from the simulation, or no intercept, MaxValue
                // replaces NaN.
                this.DistanceRemaining = float.MaxValue;
            }
        }
    }
}
