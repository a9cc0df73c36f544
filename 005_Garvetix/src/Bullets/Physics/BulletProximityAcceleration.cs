/*
 * Holds a bullet's proximity-acceleration rules as a component in fixed-update bucket -2.
 */
namespace Garvetix.Bullets.Physics
{
    internal class BulletProximityAcceleration : BaseBulletComponent
    {
        private readonly BulletProximityAccelerationRules _rules;
        public BulletProximityAcceleration(Bullet bullet,
            BulletProximityAccelerationRules rules) : base(bullet)
        {
            _rules = rules;
            FixedUpdateBucket = -2;
        }
    }
}
