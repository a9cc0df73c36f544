namespace Halfling.Graphics;

/// <summary>
/// What the device draws a custom primitive as (see <see cref="CustomPrimitiveAttribute"/>).
/// </summary>
public enum UnderlyingPrimitiveType
{
	Dot,
	Line,
	Triangle,

	Points = Dot,
	Triangles = Triangle,
	TriangleList = Triangle,
}
