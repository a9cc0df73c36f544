/*
 * Per-crew vertex data laid out sequentially at 4-byte packing: a centre, a from-offset and a
 * time, bound to Coordinate2 slots 1 to 3. Field order sets the byte layout.
 */
using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct CrewVertDynamic
{
	[VertexField(Semantic.Coordinate2, 1)]
    public Vector3 Center;

    [VertexField(Semantic.Coordinate2, 2)]
    public Vector3 FromOffset;

    [VertexField(Semantic.Coordinate2, 3)]
    public float CrewTime;
}
