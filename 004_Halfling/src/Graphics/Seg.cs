using System;
using System.Runtime.InteropServices;

using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// A line drawn from <see cref="V1"/> to <see cref="V2"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Line, 1, typeof(Vert), 0, 1)]
public struct Seg
{
	public Vert V1;
	public Vert V2;

	public Seg(Vert v1, Vert v2)
	{
		V1 = v1;
		V2 = v2;
	}

	/// <summary>
	/// A white line.
	/// </summary>
	public Seg(Segment segment)
		: this(segment, Color.White)
	{}

	/// <summary>
	/// A line with texture coordinates from (0, 0) to (1, 0).
	/// </summary>
	public Seg(Segment segment, Color color)
		: this(segment, color, new Segment(Vector2.Zero, new Vector2(1, 0)))
	{}

	/// <summary>
	/// A line from <paramref name="point1"/> to <paramref name="point2"/>, as
	/// <see cref="Seg(Segment, Color)"/>.
	/// </summary>
	public Seg(Vector2 point1, Vector2 point2, Color color)
		: this(new Segment(point1, point2), color)
	{}

	/// <summary>
	/// A line whose ends take the texture coordinates of the ends of <paramref name="uv"/>.
	/// </summary>
	public Seg(Segment segment, Color color, Segment uv)
	{
		V1 = new Vert(new Vector3(segment.Point1.X, segment.Point1.Y, 0), color, uv.Point1);
		V2 = new Vert(new Vector3(segment.Point2.X, segment.Point2.Y, 0), color, uv.Point2);
	}

	/// <summary>
	/// Sets the depth of both ends.
	/// </summary>
	public void SetZ(float z)
	{
		V1.Location.Z = z;
		V2.Location.Z = z;
	}
}
