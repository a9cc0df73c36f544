/*
 * Holds a bullet's acceleration rules as a bullet component and places it in fixed-update bucket
 * -1.
 */
namespace Garvetix.Bullets.Physics
{
    internal class BulletAcceleration : BaseBulletComponent
    {
        private readonly BulletAccelerationRules _rules;
        public BulletAcceleration(Bullet bullet, BulletAccelerationRules rules) : base(bullet)
        {
            _rules = rules;
            FixedUpdateBucket = -1;
        }
    }
}
