/*
 * Serializable rules for the door presence toggle. AdjacentCell, a cell relative to the part, is
 * serialized and hashed, and CreateComponent builds a DoorPresenceToggle bound to these rules.
 */
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "DoorPresenceToggle")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class DoorPresenceToggleRules : PartComponentRules
    {
        [Serialize, PortableHash]
        public IntVector2 AdjacentCell;

        public override PartComponent CreateComponent()
        {
            return new DoorPresenceToggle(this);
        }
    }
}
