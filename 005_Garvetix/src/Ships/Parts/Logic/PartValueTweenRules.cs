/*
 * Serialized settings for PartValueTween, read under "ValueTween". The object-text constructor
 * turns the two durations into per-second rates.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Construction;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Halfling.ObjectText;

namespace Garvetix.Ships.Parts.Logic;

[SerialDerivedType(TypeName = "ValueTween")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class PartValueTweenRules : OperationalPartComponentRules
{
	[Serialize, PortableHash]
	public ID<PartComponentRules>? IsOnToggle;
	
	[Serialize(Optional = true), PortableHash]
	public float OnValue = 1;

	[Serialize(Optional = true), PortableHash]
	public float OffValue;

	[Serialize(Optional = true), PortableHash]
	public float? StartingValue;

	[Serialize, PortableHash]
	public float OnTweenDuration;

	[Serialize, PortableHash]
	public float OffTweenDuration;

	/// <summary>
	/// Not serialized; it is derived only in the constructor below.
	/// </summary>
	public float OnTimeScaleMultiplier;

	public float OffTimeScaleMultiplier;
	
	public override PartComponent CreateComponent() => new PartValueTween(this);

	[ObjectTextConstructor]
	PartValueTweenRules(ObjectTextSerializer s, IOTNode node)
	{
		s.ReflectiveRead(node, this);
		// A zero duration gives an infinite rate, so the value reaches its target in one tick
		// through the Min and Max caps.
		OnTimeScaleMultiplier = (OnValue - OffValue) / OnTweenDuration;
		OffTimeScaleMultiplier = (OnValue - OffValue) / OffTweenDuration;
	}
}
