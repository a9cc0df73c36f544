/*
 * Serialized rules for a storage proxy. CreateComponent wraps them in a ResourceStorageProxy,
 * whose ProxyRules decide which target storage it connects to.
 */
using Garvetix.Ships.Parts.Logic;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceStorageProxy")]
[ReflectivePortableHashing(Explicit = true)]
internal class ResourceStorageProxyRules : BaseResourceStorageRules
{
	[Serialize(Alias = "")]
	public ProxyRules ProxyRules;

	public override PartComponent CreateComponent()
	{
		return new ResourceStorageProxy(this);
	}
}
