using System.Runtime.InteropServices;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// The part of a ship indicator's quad that changes as indicators come and go at one spot: the
/// indicator's place among those stacked there and how many there are, the same in all four
/// corners, so that the shader lets the stacked indicators take turns.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(IndicatorVertDynamic), 0, 1, 2, 1, 3, 2)]
internal struct IndicatorQuadDynamic
{
	public IndicatorVertDynamic V1;
	public IndicatorVertDynamic V2;
	public IndicatorVertDynamic V3;
	public IndicatorVertDynamic V4;

	/// <param name="index">The indicator's place among those at its spot, from 0.</param>
	/// <param name="count">How many indicators share the spot.</param>
	public IndicatorQuadDynamic(int index, int count)
	{
		V1 = V2 = V3 = V4 = new IndicatorVertDynamic { CycleOffset = index, CycleSiblingCount = count };
	}
}
