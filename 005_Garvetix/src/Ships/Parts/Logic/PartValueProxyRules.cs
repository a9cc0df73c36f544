/*
 * Serialized settings for the value proxy: the ProxyRules that locate the source, and the value
 * reported while unconnected, which defaults to zero.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType( TypeName = "ValueProxy" )]
[ReflectivePortableHashing( Explicit = true )]
internal class PartValueProxyRules : PartComponentRules {
    [Serialize( Alias = "" )] public ProxyRules ProxyRules;
    [Serialize(Optional=true), PortableHash] public float ValueWhenNotConnected;

    public override PartComponent CreateComponent() => new PartValueProxy( this );
}
