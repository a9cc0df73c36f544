using System;
using System.Runtime.InteropServices;

using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// A rectangle (or any four-cornered shape) drawn as two triangles. The corners are top left
/// (<see cref="V1"/>), top right (<see cref="V2"/>), bottom left (<see cref="V3"/>) and bottom
/// right (<see cref="V4"/>), split into the triangles 1-2-3 and 2-4-3.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(Vert), 0, 1, 2, 1, 3, 2)]
public struct Quad : IEquatable<Quad>
{
	/// <summary>
	/// The whole texture.
	/// </summary>
	public static readonly Rect DefaultUVRect = new(0, 0, 1, 1);

	public Vert V1;
	public Vert V2;
	public Vert V3;
	public Vert V4;

	public Quad(Vert topLeft, Vert topRight, Vert bottomLeft, Vert bottomRight)
	{
		V1 = topLeft;
		V2 = topRight;
		V3 = bottomLeft;
		V4 = bottomRight;
	}

	/// <summary>
	/// A white rectangle showing the whole texture.
	/// </summary>
	public Quad(Rect rect)
		: this(rect, Color.White, DefaultUVRect)
	{}

	public Quad(Rect rect, Color color)
		: this(rect, color, DefaultUVRect)
	{}

	public Quad(Rect rect, Rect uvRect)
		: this(rect, Color.White, uvRect)
	{}

	/// <summary>
	/// A rectangle showing a sprite's part of its texture, in the sprite's vertex color.
	/// </summary>
	public Quad(Rect rect, ISprite sprite)
		: this(rect, sprite.VertexColor, sprite.UVRect)
	{}

	public Quad(Rect rect, Color color, Rect uvRect)
	{
		V1 = new Vert(new Vector3(rect.Left, rect.Top, 0), color, new Vector2(uvRect.Left, uvRect.Top));
		V2 = new Vert(new Vector3(rect.Right, rect.Top, 0), color, new Vector2(uvRect.Right, uvRect.Top));
		V3 = new Vert(new Vector3(rect.Left, rect.Bottom, 0), color, new Vector2(uvRect.Left, uvRect.Bottom));
		V4 = new Vert(new Vector3(rect.Right, rect.Bottom, 0), color, new Vector2(uvRect.Right, uvRect.Bottom));
	}

	/// <summary>
	/// A turned rectangle showing a sprite's part of its texture, in the sprite's vertex color.
	/// </summary>
	public Quad(RotRect rect, ISprite sprite)
		: this(rect, sprite.VertexColor, sprite.UVRect)
	{}

	/// <summary>
	/// A turned rectangle: the corners of its unturned rect, turned, with the matching corners of
	/// <paramref name="uvRect"/>.
	/// </summary>
	public Quad(RotRect rect, Color color, Rect uvRect)
	{
		V1 = new Vert(new Vector3(rect.Corner1.X, rect.Corner1.Y, 0), color, new Vector2(uvRect.Left, uvRect.Top));
		V2 = new Vert(new Vector3(rect.Corner2.X, rect.Corner2.Y, 0), color, new Vector2(uvRect.Right, uvRect.Top));
		V3 = new Vert(new Vector3(rect.Corner4.X, rect.Corner4.Y, 0), color, new Vector2(uvRect.Left, uvRect.Bottom));
		V4 = new Vert(new Vector3(rect.Corner3.X, rect.Corner3.Y, 0), color, new Vector2(uvRect.Right, uvRect.Bottom));
	}

	/// <summary>
	/// Sets the depth of all four corners.
	/// </summary>
	public void SetZ(float z)
	{
		V1.Location.Z = z;
		V2.Location.Z = z;
		V3.Location.Z = z;
		V4.Location.Z = z;
	}

	public readonly bool Equals(Quad other)
		=> VertEquals(V1, other.V1) && VertEquals(V2, other.V2) && VertEquals(V3, other.V3) && VertEquals(V4, other.V4);

	public override readonly bool Equals(object? obj) => obj is Quad other && Equals(other);
	public override readonly int GetHashCode() => HashCode.Combine(V1.Location, V2.Location, V3.Location, V4.Location, V1.Color, V1.TextureUV);

	public static bool operator ==(Quad a, Quad b) => a.Equals(b);
	public static bool operator !=(Quad a, Quad b) => !a.Equals(b);

	private static bool VertEquals(in Vert a, in Vert b)
		=> a.Location == b.Location && a.Color == b.Color && a.TextureUV == b.TextureUV;
}
