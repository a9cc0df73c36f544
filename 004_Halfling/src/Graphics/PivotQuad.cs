using System.Runtime.InteropServices;

using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// A <see cref="Quad"/> whose corners also carry a pivot, the point a shader turns and scales the
/// quad about (an icon kept upright and at its size about its place in the world).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(PivotVert), 0, 1, 2, 1, 3, 2)]
public struct PivotQuad
{
	public PivotVert V1;
	public PivotVert V2;
	public PivotVert V3;
	public PivotVert V4;

	public PivotQuad(Rect rect, Vector2 pivot, Color color, Rect uvRect)
	{
		V1 = new PivotVert(new Vector3(rect.Left, rect.Top, 0), color, new Vector2(uvRect.Left, uvRect.Top), pivot);
		V2 = new PivotVert(new Vector3(rect.Right, rect.Top, 0), color, new Vector2(uvRect.Right, uvRect.Top), pivot);
		V3 = new PivotVert(new Vector3(rect.Left, rect.Bottom, 0), color, new Vector2(uvRect.Left, uvRect.Bottom), pivot);
		V4 = new PivotVert(new Vector3(rect.Right, rect.Bottom, 0), color, new Vector2(uvRect.Right, uvRect.Bottom), pivot);
	}
}
