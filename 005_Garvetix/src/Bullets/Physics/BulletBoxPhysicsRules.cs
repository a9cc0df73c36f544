/*
 * Defines rules for a rectangle-shaped bullet body. Size and Density are required. The base class
 * adds damping, collision and speed options. They build the body component when a bullet is
 * assembled.
 */
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System.Collections.Generic;

namespace Garvetix.Bullets.Physics
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "BoxPhysics")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BulletBoxPhysicsRules : BulletPhysicsRules
    {
        [Serialize]
        [PortableHash]
        public Vector2 Size;
        [Serialize]
        [PortableHash]
        public float Density;

        /// <summary>
        /// Passes the launch parameters' inherited velocity and frame of reference into the
        /// physics, which uses them for the starting velocity and the damping frame.
        /// </summary>
        public override void AddComponents(SimRoot sim, Bullet b, Dictionary<Garvetix.Data.ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp) {
            BulletBoxPhysics component = new BulletBoxPhysics(sim, b, this, bp.InheritedVelocity, bp.FrameOfReference);
            components.Add(ID, component);
            b.Components.Add(component);
        }
    }
}
