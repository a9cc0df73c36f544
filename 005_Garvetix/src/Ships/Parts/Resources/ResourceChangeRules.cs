/*
 * Holds the data settings of a resource change: the IDs of the target store and the trigger on the
 * same part, and the buffable amount to apply each time the trigger fires. All three fields are
 * required in serialized data.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceChange")]
internal class ResourceChangeRules : PartComponentRules
{
	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> ResourceStorage;

	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> Trigger;

	[Serialize]
	[PortableHash]
	public BuffableInt Amount;

	public override PartComponent CreateComponent()
	{
		return new ResourceChange(this);
	}
}
