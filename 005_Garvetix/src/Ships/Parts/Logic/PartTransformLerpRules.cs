/*
 * Serialized settings for the lerp transform. ValueFrom names the component supplying the
 * interpolation value. The optional start and end locations and rotations are the two transforms
 * it moves between, each defaulting when omitted.
 */
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic
{
    // Transform: Lerp
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "TransformLerp")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartTransformLerpRules : OperationalChainablePartComponentRules
    {
        /// <summary>
        /// Required, and used without a null check, so it must resolve to a value component on the
        /// part.
        /// </summary>
        [Serialize, PortableHash] public ID<PartComponentRules> ValueFrom;
        [Serialize(Optional = true), PortableHash] public Vector2 StartLocation;
        [Serialize(Optional = true), PortableHash] public Vector2 EndLocation;
        [Serialize(Optional = true), PortableHash] public Direction StartRotation;
        [Serialize(Optional = true), PortableHash] public Direction EndRotation;

        public override PartComponent CreateComponent()
        {
            return new PartTransformLerp(this);
        }
    }
}
