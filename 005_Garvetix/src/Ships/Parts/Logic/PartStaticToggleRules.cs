/*
 * Serializable rules, registered as StaticToggle, holding a fixed on/off state and building a
 * PartStaticToggle that reports it.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "StaticToggle")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartStaticToggleRules : PartComponentRules
{
	[Serialize]
	public bool ToggleOn;

	public override PartComponent CreateComponent()
	{
		return new PartStaticToggle(this);
	}
}
