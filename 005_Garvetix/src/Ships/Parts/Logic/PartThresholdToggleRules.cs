/*
 * Serializable ThresholdToggle rules: the ID of the value component to watch, an optional
 * inversion, and inclusive bounds.
 */
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ThresholdToggle")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartThresholdToggleRules : PartComponentRules
{
	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> AmountFrom;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Invert;

	public override PartComponent CreateComponent()
	{
		return new PartThresholdToggle(this);
	}

	/// <summary>
	/// The defaults of float.MinValue and float.MaxValue leave a side unbounded when only the other
	/// bound is set.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public float MinAmount = float.MinValue;

	[Serialize(Optional = true)]
	[PortableHash]
	public float MaxAmount = float.MaxValue;
}
