/*
 * Serialized settings for the triggered toggle. Either trigger may be omitted, and naming the same
 * component for both makes each trigger flip the state; StartsOn defaults to false.
 */
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType( TypeName = "TriggeredToggle" )]
[ReflectivePortableHashing( Explicit = true )]
internal class PartTriggeredToggleRules : OperationalPartComponentRules {
    [Serialize(Optional=true), PortableHash] public ID<PartComponentRules>? OnTrigger;
    [Serialize(Optional=true), PortableHash] public ID<PartComponentRules>? OffTrigger;
    [Serialize(Optional=true), PortableHash] public bool StartsOn;

    public override PartComponent CreateComponent() => new PartTriggeredToggle( this );
}
