using System;

using Halfling.Geometry;

namespace Halfling.Graphics.Text;

/// <summary>
/// Extra pixels around a glyph that font effects (outlines, shadows) draw into.
/// </summary>
public readonly struct GlyphPadding : IEquatable<GlyphPadding>
{
	public static readonly GlyphPadding Zero = default;

	public int Left { get; }
	public int Top { get; }
	public int Right { get; }
	public int Bottom { get; }

	/// <summary>
	/// The same padding on every side.
	/// </summary>
	public GlyphPadding(int all)
		: this(all, all, all, all)
	{}

	public GlyphPadding(int left, int top, int right, int bottom)
	{
		Left = left;
		Top = top;
		Right = right;
		Bottom = bottom;
	}

	/// <summary>
	/// A rectangle grown by this padding on each side.
	/// </summary>
	public IntRect ExtendRect(IntRect rect)
		=> new(rect.X - Left, rect.Y - Top, rect.Width + Left + Right, rect.Height + Top + Bottom);

	public static GlyphPadding operator +(GlyphPadding a, GlyphPadding b)
		=> new(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);

	public bool Equals(GlyphPadding other) => Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
	public override bool Equals(object? obj) => obj is GlyphPadding other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);

	public static bool operator ==(GlyphPadding a, GlyphPadding b) => a.Equals(b);
	public static bool operator !=(GlyphPadding a, GlyphPadding b) => !a.Equals(b);
}
