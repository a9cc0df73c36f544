/*
 * Defines data-driven rules for proximity acceleration. Range and Acceleration are required and
 * buffable. The remaining fields are optional switches that say which kinds of objects count.
 * Assembling a bullet adds a BulletProximityAcceleration component for them.
 */
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Bullets.Physics
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ProximityAcceleration")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BulletProximityAccelerationRules : BulletComponentRules
    {
        [Serialize]
        [PortableHash]
        public BuffableFloat Range;
        [Serialize]
        [PortableHash]
        public BuffableFloat Acceleration;
        /// <summary>
        /// Defaults to 1 when the data omits it.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public float Falloff = 1f;
        /// <summary>
        /// Off by default, while ships and enemies are on by default and friendlies off. A rule
        /// that omits all four therefore targets enemy ships only.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public bool AccelerateTowardsBullets;
        /// <summary>
        /// Optional; when absent the field stays null.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public ID<BulletTargetableRules>[] AccelerateTowardsBulletCategories;
        [Serialize(Optional = true)]
        [PortableHash]
        public bool AccelerateTowardsShips = true;
        [Serialize(Optional = true)]
        [PortableHash]
        public bool AccelerateTowardsEnemies = true;
        [Serialize(Optional = true)]
        [PortableHash]
        public bool AccelerateTowardsFriendlies;

        /// <summary>
        /// Registers the component under this rule's ID; a duplicate ID for the same bullet makes
        /// Dictionary.Add throw.
        /// </summary>
        public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp) {
            BulletProximityAcceleration component = new BulletProximityAcceleration(b, this);
            components.Add(ID, component);
            b.Components.Add(component);
        }
    }
}
