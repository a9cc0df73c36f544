/*
 * Settings for follow orders. They add two portably hashed radius factors for working out follow
 * points, plus a final circle with its renderer, display time and grow factor, to the shared
 * follow settings.
 */
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class FollowCommandRules : BaseFollowCommandRules
{
	#region Follow point calculations
	[Serialize, PortableHash]
	public float                   DefaultDistRadiusFactor;
	[Serialize, PortableHash]
	public float                   AdHocFormationRadiusFactor;
	#endregion

	#region Final circle
	[Serialize]
	public CircleRenderer          FinalCircle;
	[Serialize]
	public Time                    FinalCircleDuration;
	[Serialize]
	public float                   FinalCircleGrowFactor;
	#endregion
}
