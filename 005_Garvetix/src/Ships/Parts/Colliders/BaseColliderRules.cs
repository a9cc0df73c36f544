/*
 * Shared serializable, hashable settings for collider components: a density, and a weight that
 * each collider shape computes from its own size.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Colliders
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal abstract class BaseColliderRules : ChainablePartComponentRules
    {
        [Serialize, PortableHash]
        public float Density;

        public abstract float GetWeight();

        protected BaseColliderRules() { }
    }
}
