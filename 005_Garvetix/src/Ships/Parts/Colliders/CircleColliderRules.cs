/*
 * Serializable, hashable radius for the circle collider. Its weight is π r² times density: radius
 * 2 and density 1.5 give 6π, about 18.85.
 */
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Colliders
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "CircleCollider")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class CircleColliderRules : BaseColliderRules
    {
        [Serialize, PortableHash]
        public float Radius;

        public override float GetWeight() => Radius.Squared() * MathF.PI * Density;

        public override PartComponent CreateComponent() => new CircleCollider(this);
    }
}
