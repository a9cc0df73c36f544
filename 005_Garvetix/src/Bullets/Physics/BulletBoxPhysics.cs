/*
 * Gives a bullet a rectangular physics body. The shared setup in BulletPhysics (velocity, damping,
 * collision) still applies; only the body's shape and density come from these rules.
 */
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Bullets.Physics
{
    internal class BulletBoxPhysics : BulletPhysics
    {
        private readonly BulletBoxPhysicsRules _rules;

        public BulletBoxPhysics(SimRoot sim, Bullet bullet, BulletBoxPhysicsRules rules, Vector2 inheritedVelocity, Vector2 frameOfReference) : base(sim, bullet, rules, inheritedVelocity, frameOfReference)
        {
            _rules = rules;
        }

        /// <summary>
        /// Called through BulletPhysics.OnCreateBody, which then makes the body dynamic and sets
        /// damping, restitution and collision categories. Size.X is the width and Size.Y the
        /// height.
        /// </summary>
        protected override Body CreateBody()
        {
            return Sim.PhysicsWorld.CreateRectangle(_rules.Size.X, _rules.Size.Y, _rules.Density);
        }
    }
}
