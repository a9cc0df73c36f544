/*
 * Serialized settings for DistanceThreshold: the distance source, the threshold or command-radius
 * override, and the inversion and falloff shape of its outputs.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Data;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DistanceThreshold")]
[ReflectivePortableHashing(Explicit = true)]
internal class DistanceThresholdRules : OperationalPartComponentRules
{
	[Serialize]
	[PortableHash]
	public BuffableFloat ThresholdDistance;
	[Serialize(Optional = true)]
	[PortableHash]
	public bool UseCommandDistance;
	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> GetDistanceFrom;
	[Serialize(Optional = true)]
	[PortableHash]
	public bool InvertToggle;
	[Serialize(Optional = true)]
	[PortableHash]
	public float ValueFalloffFromThreshold;
	[Serialize(Optional = true)]
	[PortableHash]
	public float ValueFalloffFromThresholdExponent = 1f;
	[Serialize(Optional = true)]
	[PortableHash]
	public bool InvertValue;
	
	public override PartComponent CreateComponent()
	{
		return new DistanceThreshold(this);
	}
}
