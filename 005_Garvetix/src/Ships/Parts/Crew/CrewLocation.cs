/*
 * Defines rules holding one serialized flag, EnforceRotation, and the part component those rules
 * create; the component itself only keeps a typed reference to its rules.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
namespace Garvetix.Ships.Parts.Crew;

[PartComponent(typeof(CrewLocationRules))]
internal class CrewLocation : ChainablePartComponent
{
	public new CrewLocationRules Rules { get; }

	public CrewLocation(CrewLocationRules rules) : base(rules)
	{
		Rules = rules;
	}
}

[SerialDerivedType(TypeName = "CrewLocation")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class CrewLocationRules : ChainablePartComponentRules
{
	/// <summary>
	/// Reads as true when absent from data.
	/// </summary>
	[Serialize(Optional = true, DefaultValue = true), PortableHash]
	public bool EnforceRotation;

	public override PartComponent CreateComponent() => new CrewLocation(this);
}
