/*
 * Serialized input and output ranges for the roof-opacity value, both defaulting to 0..1 so the
 * opacity passes through unchanged.
 */
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Graphics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RoofOpacity")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartRoofOpacityValueRules : PartComponentRules
{
	[Serialize(Optional = true)]
	public Range<float> InputRange = new Range<float>(0f, 1f);

	[Serialize(Optional = true)]
	public Range<float> OutputRange = new Range<float>(0f, 1f);

	public override PartComponent CreateComponent()
	{
		return new PartRoofOpacityValue(this);
	}
}
