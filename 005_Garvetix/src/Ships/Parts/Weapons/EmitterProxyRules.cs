/*
 * Serialized rules stored under the type name "EmitterProxy", holding the proxy settings that each
 * EmitterProxy it creates uses to find its emitter.
 */
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "EmitterProxy")]
internal class EmitterProxyRules : ChainablePartComponentRules
{
	[Serialize(Alias = "")]
	public ProxyRules ProxyRules;

	public override PartComponent CreateComponent()
	{
		return new EmitterProxy(this);
	}
}
