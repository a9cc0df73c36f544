/*
 * Describes replacing one color with another as a serializable value pair; equality and hashing
 * cover both colors, so changes can be compared or used as keys, and Reverse swaps the pair.
 */
using System;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Paint;

[ReflectiveSerialization(Explicit = true)]
struct ColorChange : IEquatable<ColorChange>
{
	[Serialize]
	public Color FromColor;

	[Serialize]
	public Color ToColor;

	public ColorChange(Color fromColor, Color toColor)
	{
		FromColor = fromColor;
		ToColor = toColor;
	}

	public readonly bool Equals(ColorChange other)
	{
		return FromColor.Equals(other.FromColor) && ToColor.Equals(other.ToColor);
	}

	public override readonly bool Equals(object? obj)
	{
		return obj is ColorChange other && Equals(other);
	}

	public override readonly int GetHashCode()
	{
		// Multiplication binds tighter than XOR, so only the source hash is scaled, weighting the
		// two colors differently so a change and its reverse usually hash apart.
		return FromColor.GetHashCode() * 397 ^ ToColor.GetHashCode();
	}

	/// <summary>
	/// aka "invert color change"
	/// </summary>
	public readonly ColorChange Reverse()
	{
		return new ColorChange(ToColor, FromColor);
	}

	public static bool operator ==(ColorChange ci1, ColorChange ci2)
	{
		return ci1.Equals(ci2);
	}

	public static bool operator !=(ColorChange ci1, ColorChange ci2)
	{
		return !ci1.Equals(ci2);
	}
}
