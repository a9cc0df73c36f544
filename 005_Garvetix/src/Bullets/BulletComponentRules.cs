/*
 * Abstract definition of one bullet behaviour, read as a derived type from a bullet's Components
 * group; AddComponents creates the runtime component for a bullet and registers it under ID.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialBaseType(Explicit = true, ValueFieldName = "")]
    [ReflectivePortableHashing(Explicit = true)]
    internal abstract class BulletComponentRules
    {
        [PortableHash]
        public ID<BulletComponentRules> ID;

        public abstract void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp);
    }
}
