/*
 * Holds four float edge widths (left, top, right, bottom) as a value type. It grows or shrinks a
 * Rect and supports side-by-side arithmetic. A value can be built from one float for every side or
 * from four floats, or read by the object-text serializer in three shapes through ReadContentFrom.
 */
using System;
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

namespace Halfling.Gui;

[ReflectiveSerialization(Explicit = true)]
public partial struct Borders : IBaseContentDeserializable<ObjectTextSerializer, IOTNode>
{
	/// <summary>
	/// Zero is set once here, to 0 on every side.
	/// </summary>
	static Borders() { Zero = new Borders(0f); }

	public Borders(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
	public Borders(float value) { Left = value; Top = value; Right = value; Bottom = value; }
	public readonly void Deconstruct(out float left, out float top, out float right, out float bottom) 
	{
		left = Left; top = Top; right = Right; bottom = Bottom;
	}
	/// <summary>
	/// Moves the origin out by Left and Top and grows the size by both opposite sides, so the
	/// original rect sits inside the result at the same place. Example: X=10, Y=10, W=100, H=50
	/// with borders (2,3,4,5) gives X=8, Y=7, W=106, H=58.
	/// </summary>
	public readonly Rect ExtendRect(Rect rect) 
	{
		var result = rect;
		result.X -= Left;
		result.Width += Left + Right;
		result.Y -= Top;
		result.Height += Top + Bottom;
		return result;
	}
	/// <summary>
	/// Inverse of ExtendRect: borders (2,3,4,5) on X=10, Y=10, W=100, H=50 give X=12, Y=13, W=94,
	/// H=42. Nothing is clamped, so Width or Height goes negative when the two opposite sides
	/// together exceed it.
	/// </summary>
	public readonly Rect ShrinkRect(Rect rect)
	{
		var result = rect;
		result.X += Left;
		result.Width -= Left + Right;
		result.Y += Top;
		result.Height -= Top + Bottom;
		return result;
	}
	public override readonly bool Equals(object? obj) => obj is Borders b && Equals(b);
	/// <summary>
	/// Uses float.Equals, under which NaN equals NaN, while operator == uses float ==, under which
	/// it does not, so the two can disagree when a side is NaN.
	/// </summary>
	public readonly bool Equals(Borders b) => Left.Equals(b.Left) && Top.Equals(b.Top) && Right.Equals(b.Right) && Bottom.Equals(b.Bottom);
	public override readonly int GetHashCode() { unchecked { int hash = 17; hash = hash * 23 + Left.GetHashCode(); hash = hash * 23 + Top.GetHashCode(); hash = hash * 23 + Right.GetHashCode(); hash = hash * 23 + Bottom.GetHashCode(); return hash; } } // Overflow Is Fine
	public override readonly string ToString() => $"{{Left={Left},Top={Top},Right={Right},Bottom={Bottom}}}";

	/// <summary>
	/// A single field sets all four sides to its value. A list is read by position 0 to 3 as Left,
	/// Top, Right, Bottom, so [1,2,3,4] gives Left 1 and Bottom 4. Any other node is read by named
	/// Left/Top/Right/Bottom children, and each absent child defaults to 0.
	/// </summary>
	void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
	{
		if (source is OTFieldNode field)
		{ var value = s.Read<float>(field, member: member); Left = value; Top = value; Right = value; Bottom = value; }
		else if (source is OTListNode list)
		{
			Left = s.Read<float>(list[0], member: member);
			Top = s.Read<float>(list[1], member: member);
			Right = s.Read<float>(list[2], member: member);
			Bottom = s.Read<float>(list[3], member: member);
		}
		else
		{
			Left = s.ReadOptionalFromPath<float>(source, nameof(Left), 0, member: member);
			Top = s.ReadOptionalFromPath<float>(source, nameof(Top), 0, member: member);
			Right = s.ReadOptionalFromPath<float>(source, nameof(Right), 0, member: member);
			Bottom = s.ReadOptionalFromPath<float>(source, nameof(Bottom), 0, member: member);
		}
	}

	/// <summary>
	/// The same value on all four sides.
	/// </summary>
	public static implicit operator Borders(float value) => new Borders(value);

	public static bool operator ==(Borders b1, Borders b2) => b1.Left == b2.Left && b1.Top == b2.Top && b1.Right == b2.Right && b1.Bottom == b2.Bottom;
	public static bool operator !=(Borders b1, Borders b2) => b1.Left != b2.Left || b1.Top != b2.Top || b1.Right != b2.Right || b1.Bottom != b2.Bottom;

	public static Borders operator +(Borders b1, Borders b2) => new Borders(b1.Left + b2.Left, b1.Top + b2.Top, b1.Right + b2.Right, b1.Bottom + b2.Bottom);
	public static Borders operator -(Borders b1, Borders b2) => new Borders(b1.Left - b2.Left, b1.Top - b2.Top, b1.Right - b2.Right, b1.Bottom - b2.Bottom);
	public static Borders operator *(Borders b, float f) => new Borders(b.Left * f, b.Top * f, b.Right * f, b.Bottom * f);
	public static Borders operator /(Borders b, float d) => new Borders(b.Left / d, b.Top / d, b.Right / d, b.Bottom / d);
	public static Borders operator *(Borders b1, Borders b2) => new Borders(b1.Left * b2.Left, b1.Top * b2.Top, b1.Right * b2.Right, b1.Bottom * b2.Bottom);
	/// <summary>
	/// A zero side in b2 follows float division and gives infinity or NaN for that side, with no
	/// exception.
	/// </summary>
	public static Borders operator /(Borders b1, Borders b2) => new Borders(b1.Left / b2.Left, b1.Top / b2.Top, b1.Right / b2.Right, b1.Bottom / b2.Bottom);
}
