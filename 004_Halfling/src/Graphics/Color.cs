using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

namespace Halfling.Graphics;

/// <summary>
/// An RGBA color of four floats, normally 0 to 1, but values above 1 are allowed (for color
/// multipliers and bright shader inputs). Laid out as four consecutive floats R, G, B, A, the
/// layout of a shader's float4.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Color : IEquatable<Color>, IComparable<Color>, IFormattable, IObjectTextSerializable, IObjectTextContentDeserializable
{
	public static readonly Color Zero = new(0, 0, 0, 0);
	public static readonly Color Black = new(0, 0, 0, 1);
	public static readonly Color White = new(1, 1, 1, 1);
	/// <summary>
	/// White at zero alpha: the neutral color for additive use, and the end of a fade from white.
	/// </summary>
	public static readonly Color TransparentWhite = new(1, 1, 1, 0);
	public static readonly Color Red = new(1, 0, 0, 1);
	public static readonly Color Green = new(0, 1, 0, 1);
	public static readonly Color Blue = new(0, 0, 1, 1);
	public static readonly Color Yellow = new(1, 1, 0, 1);
	public static readonly Color Cyan = new(0, 1, 1, 1);
	public static readonly Color Magenta = new(1, 0, 1, 1);
	/// <summary>
	/// The same half intensity as <see cref="IntColor.Orange"/> (127 of 255).
	/// </summary>
	public static readonly Color Orange = new(1, 127 / 255f, 0, 1);
	/// <summary>
	/// The same half intensity as <see cref="IntColor.Gray"/> (127 of 255).
	/// </summary>
	public static readonly Color Gray = new(127 / 255f, 127 / 255f, 127 / 255f, 1);

	public float R;
	public float G;
	public float B;
	public float A;

	/// <summary>
	/// The three color channels, leaving alpha.
	/// </summary>
	public Vector3 RGB
	{
		readonly get => new(R, G, B);
		set
		{
			R = value.X;
			G = value.Y;
			B = value.Z;
		}
	}

	/// <summary>
	/// The blue and alpha channels as X and Y, which shaders read as two more numbers.
	/// </summary>
	public Vector2 BA
	{
		readonly get => new(B, A);
		set
		{
			B = value.X;
			A = value.Y;
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Color(float r, float g, float b, float a = 1)
	{
		R = r;
		G = g;
		B = b;
		A = a;
	}

	/// <summary>
	/// Each byte channel divided by 255.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Color(in IntColor color)
	{
		R = color.R / 255f;
		G = color.G / 255f;
		B = color.B / 255f;
		A = color.A / 255f;
	}

	/// <summary>
	/// A color from byte channels, each divided by 255.
	/// </summary>
	public static Color FromBytes(byte r, byte g, byte b, byte a = 255) => new(r / 255f, g / 255f, b / 255f, a / 255f);

	/// <summary>
	/// A color from "RRGGBB" or "RRGGBBAA" hex digits (see <see cref="IntColor.FromHex"/>).
	/// </summary>
	public static Color FromHex(string hex) => new(IntColor.FromHex(hex));

	/// <summary>
	/// A color from hue (degrees, 0 to 360), saturation and value (0 to 1), fully opaque.
	/// </summary>
	public static Color FromHSV(float h, float s, float v) => FromHSVA(h, s, v, 1);

	/// <summary>
	/// A color from hue (degrees, 0 to 360, wrapping), saturation, value and alpha (0 to 1).
	/// </summary>
	public static Color FromHSVA(float h, float s, float v, float a)
	{
		h %= 360f;
		if(h < 0) h += 360f;

		// The hue falls in one of six 60 degree sectors; f is the position inside the sector.
		float sector = h / 60f;
		int i = (int)MathF.Floor(sector);
		float f = sector - i;
		float p = v * (1 - s);
		float q = v * (1 - s * f);
		float t = v * (1 - s * (1 - f));

		return i switch
		{
			0 => new Color(v, t, p, a),
			1 => new Color(q, v, p, a),
			2 => new Color(p, v, t, a),
			3 => new Color(p, q, v, a),
			4 => new Color(t, p, v, a),
			_ => new Color(v, p, q, a),
		};
	}

	/// <summary>
	/// The hue (degrees, 0 to 360), saturation and value of this color. A gray has hue 0 and a
	/// black has saturation 0.
	/// </summary>
	public readonly void ToHSV(out float h, out float s, out float v)
	{
		float max = MathF.Max(R, MathF.Max(G, B));
		float min = MathF.Min(R, MathF.Min(G, B));
		float delta = max - min;

		v = max;
		s = max > 0 ? delta / max : 0;

		if(delta <= 0)
		{
			h = 0;
		}
		else if(max == R)
		{
			h = 60f * ((G - B) / delta);
		}
		else if(max == G)
		{
			h = 60f * ((B - R) / delta + 2);
		}
		else
		{
			h = 60f * ((R - G) / delta + 4);
		}

		if(h < 0) h += 360f;
	}

	public readonly void ToHSVA(out float h, out float s, out float v, out float a)
	{
		ToHSV(out h, out s, out v);
		a = A;
	}

	/// <summary>
	/// Converts to bytes, clamping each channel to 0 to 1 first.
	/// </summary>
	public readonly IntColor ToIntColor() => new(in this);

	/// <summary>
	/// Each channel clamped to 0 to 1.
	/// </summary>
	public readonly Color ClampToNormal() => new(Math.Clamp(R, 0, 1), Math.Clamp(G, 0, 1), Math.Clamp(B, 0, 1), Math.Clamp(A, 0, 1));

	/// <summary>
	/// The color with its channels scaled so the brightest color channel is 1; alpha is kept. A
	/// black color stays black.
	/// </summary>
	public readonly Color Brighten()
	{
		float max = MathF.Max(R, MathF.Max(G, B));
		if(max <= 0) return this;
		return new Color(R / max, G / max, B / max, A);
	}

	public static Color Abs(Color c) => new(MathF.Abs(c.R), MathF.Abs(c.G), MathF.Abs(c.B), MathF.Abs(c.A));
	public static Color Min(Color a, Color b) => new(MathF.Min(a.R, b.R), MathF.Min(a.G, b.G), MathF.Min(a.B, b.B), MathF.Min(a.A, b.A));
	public static Color Max(Color a, Color b) => new(MathF.Max(a.R, b.R), MathF.Max(a.G, b.G), MathF.Max(a.B, b.B), MathF.Max(a.A, b.A));

	/// <summary>
	/// Straight interpolation of each channel; t is not clamped.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Color Lerp(Color from, Color to, float t)
		=> new(from.R + (to.R - from.R) * t, from.G + (to.G - from.G) * t, from.B + (to.B - from.B) * t, from.A + (to.A - from.A) * t);

	public static Color Lerp(Color from, Color to, double t) => Lerp(from, to, (float)t);

	/// <summary>
	/// Interpolates in hue, saturation, value and alpha, the hue taking the shorter way round the
	/// color wheel.
	/// </summary>
	public static Color LerpHSVA(Color from, Color to, float t)
	{
		from.ToHSVA(out float h1, out float s1, out float v1, out float a1);
		to.ToHSVA(out float h2, out float s2, out float v2, out float a2);

		float dh = h2 - h1;
		if(dh > 180f) dh -= 360f;
		else if(dh < -180f) dh += 360f;

		return FromHSVA(h1 + dh * t, s1 + (s2 - s1) * t, v1 + (v2 - v1) * t, a1 + (a2 - a1) * t);
	}

	/// <summary>
	/// Wraps text in a color tag of the text markup.
	/// </summary>
	public readonly string FormatWithXml(string text) => ToIntColor().FormatWithXml(text);

	public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
	public static Color operator -(Color a, Color b) => new(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A);
	public static Color operator -(Color c) => new(-c.R, -c.G, -c.B, -c.A);
	public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
	public static Color operator *(Color c, float f) => new(c.R * f, c.G * f, c.B * f, c.A * f);
	public static Color operator *(float f, Color c) => new(c.R * f, c.G * f, c.B * f, c.A * f);
	public static Color operator /(Color a, Color b) => new(a.R / b.R, a.G / b.G, a.B / b.B, a.A / b.A);
	public static Color operator /(Color c, float f) => new(c.R / f, c.G / f, c.B / f, c.A / f);

	/// <summary>
	/// The channels of <paramref name="rgb"/>, fully opaque.
	/// </summary>
	public static implicit operator Color(Vector3 rgb) => new(rgb.X, rgb.Y, rgb.Z, 1);

	// The tuple element names are only labels; conversion is positional, first slot to R.
	public static implicit operator Color((float R, float G, float B, float A) tuple) => new(tuple.R, tuple.G, tuple.B, tuple.A);

	/// <summary>
	/// A list node gets the channels as items in R, G, B, A order, as rules files write colors
	/// ("[1, 0.5, 0, 1]"); any other node is written reflectively (R, G, B, A by name).
	/// </summary>
	readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		if(node is OTListNode)
		{
			s.WriteToPath(node, "0", R, WriteFlags.None, null, member);
			s.WriteToPath(node, "1", G, WriteFlags.None, null, member);
			s.WriteToPath(node, "2", B, WriteFlags.None, null, member);
			s.WriteToPath(node, "3", A, WriteFlags.None, null, member);
		}
		else
		{
			s.ReflectiveWrite(node, this, null, member);
		}
	}

	/// <summary>
	/// Reads a list of three or four channels (alpha 1 when left out), or a group of R, G, B and A.
	/// </summary>
	void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		if(source is OTGroupNode group)
		{
			R = s.Read<float>(group["R"], ReadFlags.None, null, member);
			G = s.Read<float>(group["G"], ReadFlags.None, null, member);
			B = s.Read<float>(group["B"], ReadFlags.None, null, member);
			A = s.Read<float>(group["A"], ReadFlags.None, null, member);
			return;
		}
		if(source is OTListNode list)
		{
			R = s.Read<float>(list[0], ReadFlags.None, null, member);
			G = s.Read<float>(list[1], ReadFlags.None, null, member);
			B = s.Read<float>(list[2], ReadFlags.None, null, member);
			A = list.Count > 3 ? s.Read<float>(list[3], ReadFlags.None, null, member) : 1f;
			return;
		}
		throw new DeserializeException("Cannot deserialize a Color from the node at path \"" + source.PathWithFile + "\".");
	}

	public static bool operator ==(Color a, Color b) => a.Equals(b);
	public static bool operator !=(Color a, Color b) => !a.Equals(b);

	/// <summary>
	/// Exact comparison of the four floats.
	/// </summary>
	public readonly bool Equals(in Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
	readonly bool IEquatable<Color>.Equals(Color other) => Equals(in other);
	public readonly bool Equals(in IntColor other) => Equals(new Color(other));
	public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
	public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

	/// <summary>
	/// Orders by R, then G, then B, then A.
	/// </summary>
	public readonly int CompareTo(Color other)
	{
		int c = R.CompareTo(other.R);
		if(c != 0) return c;
		c = G.CompareTo(other.G);
		if(c != 0) return c;
		c = B.CompareTo(other.B);
		if(c != 0) return c;
		return A.CompareTo(other.A);
	}

	public override readonly string ToString() => ToString(null, CultureInfo.InvariantCulture);

	public readonly string ToString(string? format, IFormatProvider? formatProvider)
		=> $"({R.ToString(format, formatProvider)}, {G.ToString(format, formatProvider)}, {B.ToString(format, formatProvider)}, {A.ToString(format, formatProvider)})";
}
