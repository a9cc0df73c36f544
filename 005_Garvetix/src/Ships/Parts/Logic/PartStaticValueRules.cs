/*
 * Serializable rules, registered as StaticValue, holding a fixed float and building a
 * PartStaticValue that reports it.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "StaticValue")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartStaticValueRules : PartComponentRules
{
	[Serialize]
	public float Value;

	public override PartComponent CreateComponent()
	{
		return new PartStaticValue(this);
	}
}
