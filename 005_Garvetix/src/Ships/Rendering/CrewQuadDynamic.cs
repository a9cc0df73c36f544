using System.Runtime.InteropServices;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// The part of a crew quad rebuilt as the crewman moves: where it stands, where it came from
/// and the crew time of the move, the same in all four corners.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(CrewVertDynamic), 0, 1, 2, 1, 3, 2)]
internal struct CrewQuadDynamic
{
	public CrewVertDynamic V1;
	public CrewVertDynamic V2;
	public CrewVertDynamic V3;
	public CrewVertDynamic V4;
}
