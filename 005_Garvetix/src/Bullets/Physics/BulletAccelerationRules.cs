/*
 * Defines the data-driven rules for a bullet's acceleration. They are read and hashed through the
 * serialization attributes. When a bullet is built, they attach a BulletAcceleration component to
 * it.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Bullets.Physics
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Acceleration")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BulletAccelerationRules : BulletComponentRules
    {
        /// <summary>
        /// Required. It is a range of buffable values rather than one value.
        /// </summary>
        [Serialize]
        [PortableHash]
        public Range<BuffableFloat> Acceleration;
        /// <summary>
        /// Optional, like Direction; when absent it keeps the field's default.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public Range<BuffableTime> AccelerationOverTime;
        [Serialize(Optional = true)]
        [PortableHash]
        public AccelerationDirection Direction;

        /// <summary>
        /// Registers the component under this rule's ID and also in the bullet's own list.
        /// Dictionary.Add throws if the same ID is already registered for this bullet.
        /// </summary>
        public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp) {
            BulletAcceleration component = new BulletAcceleration(b, this);
            components.Add(ID, component);
            b.Components.Add(component);
        }
    }
}
