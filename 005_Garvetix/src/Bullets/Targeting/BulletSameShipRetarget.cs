/*
 * Bullet component that, on each fixed update in bucket -3, retargets a bullet whose target has
 * left the sim to a randomly chosen part of its TargetShip, provided that ship is still in the
 * sim.
 */
using Garvetix.Simulation;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Bullets.Targeting
{
    internal class BulletSameShipRetarget : BaseBulletComponent
    {
        public BulletSameShipRetarget(Bullet bullet)
            : base(bullet)
        {
            FixedUpdateBucket = -3;
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            if (Bullet.Target != null && !Bullet.Target.ExistsInSim(Sim) && Bullet.TargetShip != null && Bullet.TargetShip.ExistsInSim(Sim))
            {
                Bullet.Target = Bullet.TargetShip.Parts[Sim.Rand.Int32(0, Bullet.TargetShip.Parts.Count - 1)];
            }
        }
    }
}
