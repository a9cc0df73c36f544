/*
 * Serialized settings for the trigger proxy, holding only the ProxyRules that say which part and
 * component to forward from.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType( TypeName = "TriggerProxy" )]
[ReflectivePortableHashing( Explicit = true )]
internal class PartTriggerProxyRules : PartComponentRules {
    [Serialize( Alias = "" )] public ProxyRules ProxyRules;

    public override PartComponent CreateComponent() => new PartTriggerProxy( this );
}
