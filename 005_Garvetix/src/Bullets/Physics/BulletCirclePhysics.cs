/*
 * Gives a bullet a circular physics body. Velocity, damping and collision setup come from
 * BulletPhysics; only the shape and density come from these rules.
 */
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Bullets.Physics
{
    internal class BulletCirclePhysics : BulletPhysics
    {
        private readonly BulletCirclePhysicsRules _rules;

        public BulletCirclePhysics(SimRoot sim, Bullet bullet, 
            BulletCirclePhysicsRules rules, Vector2 inheritedVelocity, Vector2 frameOfReference) : base(sim, bullet, rules, inheritedVelocity, frameOfReference)
        {
            _rules = rules;
        }

        /// <summary>
        /// Called through BulletPhysics.OnCreateBody, which then applies the shared dynamic-body,
        /// damping and collision settings.
        /// </summary>
        protected override Body CreateBody()
        {
            return Sim.PhysicsWorld.CreateCircle(_rules.Radius, _rules.Density);
        }
    }
}
