/*
 * Settings for FTL jump orders: a portably hashed factor for the destination separation radius,
 * plus the course line and its pulse interval and pulse colour factor.
 */
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class FtlJumpCommandRules : BaseCommandRules
{
	[Serialize, PortableHash]
	public float DestinationSeparationRadiusFactor;

	[Serialize]
	public CappedLine CourseLine;
	[Serialize]
	public float      CourseLinePulseInterval;
	[Serialize]
	public Color      CourseLinePulseColorFactor;
}
