/*
 * Serialized settings for transform matching. MatchTransformOf names the target component. The
 * nullable speeds switch each axis on. The reset fields name a toggle, an inversion and return
 * speeds. The optional clamps bound the result, and the thresholds decide when the part counts as
 * arrived.
 */
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic
{
    // Transform: Match
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "TransformMatch")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartTransformMatchRules : OperationalChainablePartComponentRules
    {
        [Serialize, PortableHash]
        public ID<PartComponentRules> MatchTransformOf;
        
        /// <summary>
        /// When null, location is not tracked and GetRulesLocation returns the base location.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float? MatchLocationSpeed;
        
        [Serialize(Optional = true), PortableHash]
        public Angle? MatchRotationSpeed;

        /// <summary>
        /// When null, reset mode is never entered.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public ID<PartComponentRules>? ResetTransformWhen;

        [Serialize(Optional = true), PortableHash]
        public bool InvertResetTransformWhen;

        /// <summary>
        /// When null, reset mode uses MatchLocationSpeed. ResetRotationSpeed falls back in the same
        /// way.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float? ResetLocationSpeed;

        [Serialize(Optional = true), PortableHash]
        public Angle? ResetRotationSpeed;

        [Serialize(Optional = true), PortableHash]
        public Rect? ClampLocationToRect;

        [Serialize(Optional = true), PortableHash]
        public Circle? ClampLocationToCircle;

        [Serialize(Optional = true), PortableHash]
        public Arc? ClampRotationToArc;

        /// <summary>
        /// Distance from the target within which the toggle may turn on. The default of 0 requires
        /// an exact match.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float ToggleOnLocationThreshold;

        [Serialize(Optional = true), PortableHash]
        public Angle ToggleOnRotationThreshold;
        
        public override PartComponent CreateComponent()
        {
            return new PartTransformMatch(this);
        }
    }
}
