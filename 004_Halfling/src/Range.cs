using System;
using System.Collections.Generic;
using Halfling.Serialization;

namespace Halfling;

/// <summary>
/// A range of values from Min to Max. Whether Max itself belongs depends on the use: tier and
/// random ranges include it, cell ranges (IntRect.XRange) stop before it.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public struct Range<T> : IEquatable<Range<T>>
{
	[Serialize]
	public T Min;
	[Serialize]
	public T Max;

	public Range(T min, T max)
	{
		Min = min;
		Max = max;
	}

	/// <summary>
	/// A range holding the single value `value`.
	/// </summary>
	public Range(T value)
	{
		Min = value;
		Max = value;
	}

	/// <summary>
	/// False when Min and Max are the same value, so the range holds just that value.
	/// </summary>
	public readonly bool IsRanged => !EqualityComparer<T>.Default.Equals(Min, Max);

	/// <summary>
	/// The value at t between Min (0) and Max (1); T must be a type GenericMath supports.
	/// </summary>
	public readonly T Lerp(double t) => GenericMath<T>.Lerp(Min, Max, t);

	/// <summary>
	/// value limited to [Min, Max], by T's default ordering.
	/// </summary>
	public readonly T Clamp(T value)
	{
		var cmp = Comparer<T>.Default;
		if (cmp.Compare(value, Min) < 0) return Min;
		if (cmp.Compare(value, Max) > 0) return Max;
		return value;
	}

	public readonly bool Equals(Range<T> other)
		=> EqualityComparer<T>.Default.Equals(Min, other.Min) && EqualityComparer<T>.Default.Equals(Max, other.Max);
	public override readonly bool Equals(object? obj) => obj is Range<T> r && Equals(r);
	public override readonly int GetHashCode() => HashCode.Combine(Min, Max);
	public static bool operator ==(Range<T> a, Range<T> b) => a.Equals(b);
	public static bool operator !=(Range<T> a, Range<T> b) => !a.Equals(b);

	/// <summary>
	/// A single value stands for the range of just that value.
	/// </summary>
	public static implicit operator Range<T>(T value) => new Range<T>(value);

	/// <summary>
	/// A (min, max) pair stands for the range between them.
	/// </summary>
	public static implicit operator Range<T>((T Min, T Max) range) => new Range<T>(range.Min, range.Max);

	public override readonly string ToString() => $"{Min}..{Max}";
}
