/*
 * Serialized rules for ComponentPresenceToggle, holding its proxy settings and creating the
 * component from them.
 */
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ComponentPresenceToggle")]
[ReflectivePortableHashing(Explicit = true)]
internal class ComponentPresenceToggleRules : PartComponentRules
{
	[Serialize(Alias = "")]
	public ProxyRules ProxyRules;
	
	public override PartComponent CreateComponent()
	{
		return new ComponentPresenceToggle(this);
	}
}
