/*
 * Per-vertex indicator data, laid out in sequence with 4-byte packing; the two ints map to atlas
 * address data fields 4 and 5.
 */
using System.Runtime.InteropServices;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering
{
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct IndicatorVertDynamic
	{
		[VertexField(Semantic.AtlasAnyAddressData, 4)] public int CycleOffset;
		[VertexField(Semantic.AtlasAnyAddressData, 5)] public int CycleSiblingCount;
	}
}
