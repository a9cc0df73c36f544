/*
 * Serializable ToggleProxy rules: proxy connection settings and the state reported while no toggle
 * is connected; they build a PartToggleProxy.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ToggleProxy")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartToggleProxyRules : PartComponentRules
{
	[Serialize(Alias = "")]
	public ProxyRules ProxyRules;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool IsOnWhenNotConnected;

	public override PartComponent CreateComponent()
	{
		return new PartToggleProxy(this);
	}
}
