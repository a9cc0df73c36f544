/*
 * Serializable ThresholdTrigger rules: the ID of the watched value component, optional inversion,
 * and inclusive bounds that default to the full float range.
 */
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ThresholdTrigger")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartThresholdTriggerRules : PartComponentRules
{
	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> AmountFrom;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Invert;

	public override PartComponent CreateComponent()
	{
		return new PartThresholdTrigger(this);
	}

	[Serialize(Optional = true)]
	[PortableHash]
	public float MinAmount = float.MinValue;

	[Serialize(Optional = true)]
	[PortableHash]
	public float MaxAmount = float.MaxValue;
}
