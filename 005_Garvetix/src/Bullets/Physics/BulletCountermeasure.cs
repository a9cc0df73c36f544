/*
 * Each fixed tick, gives nearby targetable bullets a chance to be pulled off their targets and
 * aimed at this bullet instead. A circle of Range around the bullet is queried in the simulation's
 * spatial container of targetable bullets. Bullets that are already countermeasured or immune are
 * skipped. Unless EffectsFriendlies is set, bullets that should not be targeted by this bullet's
 * source ship are also skipped. Each remaining bullet rolls once against ChancePerTick.
 */
using System;
using System.Linq;
using Garvetix.Bullets.Targeting;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Bullets.Physics;

class BulletCountermeasure : BaseBulletComponent
{
    private readonly BulletCountermeasureRules _rules;

    public BulletCountermeasure(Bullet bullet, BulletCountermeasureRules rules) : base(bullet)
    {
        _rules = rules;
        FixedUpdateBucket = -3;
    }

    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        float chancePerTick = _rules.ChancePerTick.GetValue(Bullet);
        // A chance of zero or less means no bullet can be diverted, so the spatial query is
        // skipped.
        if (chancePerTick <= 0f)
            return;

        // The pooled list is disposed when the method returns.
        using var geo = TempList<Geo<BulletTargetable, Vector2>>.Alloc();

        var circle = new Circle(Bullet.Physics.Location, _rules.Range.GetValue(Bullet));
        Sim.Bullets.TargetableBullets.FindIntersectsWith(circle, geo);
        foreach (Geo<BulletTargetable, Vector2> hit in geo)
        {
            if (hit.Object.IsCountermeasured || !hit.Object.Rules.CanBeCountermeasured)
                continue;

            Bullet b = hit.Object.Bullet;
            if (!_rules.EffectsFriendlies && !b.ShouldBeTargetedBy(Bullet.SourceShip))
                continue;

            // A roll that is at most the chance succeeds. The target part and ship are cleared so
            // that this bullet becomes the only target. The bullet is also flagged, so later ticks
            // and other countermeasures leave it alone.
            if (Sim.Rand.Single() <= chancePerTick)
            {
                b.TargetPart = null;
                b.TargetShip = null;
                b.TargetBullet = Bullet;
                hit.Object.IsCountermeasured = true;
                if (_rules.ClearAllegiance)
                    b.SourceShip = null;
            }
        }
    }
}
