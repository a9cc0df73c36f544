/*
 * Serialized settings for the toggle trigger: the toggle component to watch and which transitions
 * raise Triggered.
 */
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType( TypeName = "ToggleTrigger" )]
[ReflectivePortableHashing( Explicit = true )]
internal class PartToggleTriggerRules : OperationalPartComponentRules {
    [Serialize, PortableHash] public ID<PartComponentRules> Toggle;
    /// <summary>
    /// Both flags default to true, so by default every toggle change fires.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public bool TriggerWhenOn = true;
    [Serialize(Optional = true), PortableHash] public bool TriggerWhenOff = true;

    public override PartComponent CreateComponent() => new PartToggleTrigger( this );
}
