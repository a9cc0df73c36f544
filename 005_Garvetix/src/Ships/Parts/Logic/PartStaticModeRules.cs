/*
 * Serializable rules, registered under the type name StaticMode, holding the integer a static mode
 * component reports.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "StaticMode")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartStaticModeRules : PartComponentRules
{
	[Serialize]
	public int Mode;
}
