/*
 * Component that holds a bullet's speed-death settings, stored at construction, and runs in
 * fixed-update bucket 4 like the other death components.
 */
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Death;

internal class BulletDeathBySpeed : BaseBulletDeath
{
    private readonly BulletDeathBySpeedRules _rules;

    public BulletDeathBySpeed(Bullet bullet, BulletDeathBySpeedRules rules) : base(bullet, rules)
    {
        this._rules = rules;
        this.FixedUpdateBucket = 4;
    }
}
