/*
 * Describes where a proxy looks: an optional cell offset from its own part (absent means its own
 * part), optional criteria for the target part, and the component ID to find.
 */
using Garvetix.Data;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing( Explicit = true )]
internal class ProxyRules {
    [Serialize(Optional=true), PortableHash] public IntVector2? PartLocation;
    [Serialize(Optional=true), PortableHash] public RelativePartCriteria PartCriteria;
    [Serialize, PortableHash] public ID<PartComponentRules> ComponentID;
}
