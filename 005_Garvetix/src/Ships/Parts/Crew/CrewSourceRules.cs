/*
 * Serialized settings for CrewSource. Crew caps how many crewmen AssignCrew accepts, and IdleRect,
 * when set, replaces the part's shrunk physical rect as the idle area. The two ranges reshape the
 * role color's saturation and value.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Crew {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CrewSource")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class CrewSourceRules : PartComponentRules {
		[Serialize, PortableHash]
		public int Crew;

		[Serialize(Optional = true), PortableHash]
		public Rect? IdleRect;
		
		public override PartComponent CreateComponent()
			=> new CrewSource(this);
		[Serialize(Optional = true)]
		public Range<float> ColorSRange = new (0, 1);
		[Serialize(Optional = true)]
		public Range<float> ColorVRange = new (0, 1);
	}
}
