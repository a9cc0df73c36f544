/*
 * Defines rules for a circle-shaped bullet body. Radius and Density are required, and damping and
 * speed options come from the base. They create the body component when a bullet is assembled.
 */
using Garvetix.Simulation;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System.Collections.Generic;

namespace Garvetix.Bullets.Physics
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "CirclePhysics")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BulletCirclePhysicsRules : BulletPhysicsRules
    {
        [Serialize]
        [PortableHash]
        public float Radius;
        [Serialize]
        [PortableHash]
        public float Density;

        /// <summary>
        /// Forwards the inherited velocity and frame of reference from the launch parameters. The
        /// ID must not already be present in the dictionary.
        /// </summary>
        public override void AddComponents(SimRoot sim, Bullet b, Dictionary<Garvetix.Data.ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp) {
            BulletCirclePhysics component = new BulletCirclePhysics(sim, b, this, bp.InheritedVelocity, bp.FrameOfReference);
            components.Add(ID, component);
            b.Components.Add(component);
        }
    }
}
