using System;
using System.Runtime.CompilerServices;

using Halfling.Timing;

namespace Halfling;

/// <summary>
/// The engine's math helpers. Float overloads work in single precision so that game logic stays
/// in floats; the generic Min, Max and Clamp serve any comparable type (Time, Angle ...).
/// </summary>
public static class Mathx
{
	public const float PI = MathF.PI;
	public const float Pi = MathF.PI;
	public const float TwoPI = MathF.PI * 2;
	public const float TwoPi = MathF.PI * 2;
	public const float HalfPi = MathF.PI / 2;

	#region Min, Max, Abs, Sign

	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static byte Min(this byte a, byte b) => a < b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static sbyte Min(this sbyte a, sbyte b) => a < b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static short Min(this short a, short b) => a < b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static ushort Min(this ushort a, ushort b) => a < b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static int Min(this int a, int b) => a < b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static uint Min(this uint a, uint b) => a < b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static long Min(this long a, long b) => a < b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static ulong Min(this ulong a, ulong b) => a < b ? a : b;
	/// <summary>
	/// Returns b when either is NaN and a is not smaller, as the comparison is a plain &lt;.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Min(this float a, float b) => a < b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Min(this double a, double b) => a < b ? a : b;
	public static int Min(this int a, int b, int c) => Min(Min(a, b), c);
	public static float Min(this float a, float b, float c) => Min(Min(a, b), c);
	public static float Min(this float a, float b, float c, float d) => Min(Min(a, b), Min(c, d));
	/// <summary>
	/// Any comparable value, such as Time or Angle. On a tie the first argument is returned.
	/// </summary>
	public static T Min<T>(T a, T b) where T : IComparable<T> => b.CompareTo(a) < 0 ? b : a;

	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static byte Max(this byte a, byte b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static sbyte Max(this sbyte a, sbyte b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static short Max(this short a, short b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static ushort Max(this ushort a, ushort b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static int Max(this int a, int b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static uint Max(this uint a, uint b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static long Max(this long a, long b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static ulong Max(this ulong a, ulong b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Max(this float a, float b) => a > b ? a : b;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Max(this double a, double b) => a > b ? a : b;
	public static int Max(this int a, int b, int c) => Max(Max(a, b), c);
	public static float Max(this float a, float b, float c) => Max(Max(a, b), c);
	public static float Max(this float a, float b, float c, float d) => Max(Max(a, b), Max(c, d));
	public static T Max<T>(T a, T b) where T : IComparable<T> => b.CompareTo(a) > 0 ? b : a;

	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static sbyte Abs(this sbyte a) => a < 0 ? (sbyte)-a : a;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static short Abs(this short a) => a < 0 ? (short)-a : a;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static int Abs(this int a) => a < 0 ? -a : a;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static long Abs(this long a) => a < 0 ? -a : a;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Abs(this float a) => MathF.Abs(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Abs(this double a) => Math.Abs(a);

	/// <summary>
	/// -1, 0 or 1, like Math.Sign. NaN gives 0 instead of throwing.
	/// </summary>
	public static int Sign(this float a) => a > 0 ? 1 : a < 0 ? -1 : 0;
	public static int Sign(this double a) => a > 0 ? 1 : a < 0 ? -1 : 0;
	public static int Sign(this int a) => a > 0 ? 1 : a < 0 ? -1 : 0;
	public static int Sign(this long a) => a > 0 ? 1 : a < 0 ? -1 : 0;

	#endregion

	#region Rounding

	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Floor(this float a) => MathF.Floor(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Floor(this double a) => Math.Floor(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Ceiling(this float a) => MathF.Ceiling(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Ceiling(this double a) => Math.Ceiling(a);
	/// <summary>
	/// Rounds half away from zero (2.5 gives 3, -2.5 gives -3), not to even as Math.Round does.
	/// </summary>
	public static float Round(this float a) => MathF.Round(a, MidpointRounding.AwayFromZero);
	public static double Round(this double a) => Math.Round(a, MidpointRounding.AwayFromZero);
	public static double Round(this double a, int decimalPlaces) => Math.Round(a, decimalPlaces, MidpointRounding.AwayFromZero);
	public static float Round(this float a, int decimalPlaces) => (float)Math.Round(a, decimalPlaces, MidpointRounding.AwayFromZero);

	/// <summary>
	/// The smallest multiple of `multiple` that is not less than value: (7, 4) gives 8, (8, 4) gives 8.
	/// </summary>
	public static int MultipleCeiling(int value, int multiple)
	{
		var rem = value % multiple;
		if (rem == 0) return value;
		// C# remainder keeps the sign of value, so a negative value is already rounded up by
		// dropping the remainder.
		return rem > 0 ? value - rem + multiple : value - rem;
	}
	public static float MultipleCeiling(float value, float multiple) => MathF.Ceiling(value / multiple) * multiple;

	/// <summary>
	/// The largest multiple of `multiple` that is not greater than value: (7, 4) gives 4, (-1, 4) gives -4.
	/// </summary>
	public static int MultipleFloor(this int value, int multiple)
	{
		var rem = value % multiple;
		if (rem == 0) return value;
		return rem > 0 ? value - rem : value - rem - multiple;
	}
	public static float MultipleFloor(this float value, float multiple) => MathF.Floor(value / multiple) * multiple;

	/// <summary>
	/// The smallest power of two that is at least value; 0 and 1 give 1.
	/// </summary>
	public static int Pow2Ceiling(int value)
	{
		if (value <= 1) return 1;
		return (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)value);
	}

	/// <summary>
	/// The next representable float above (or below) a.
	/// </summary>
	public static float BitIncrement(float a) => MathF.BitIncrement(a);
	public static double BitIncrement(double a) => Math.BitIncrement(a);
	public static float BitDecrement(float a) => MathF.BitDecrement(a);
	public static double BitDecrement(double a) => Math.BitDecrement(a);

	#endregion

	#region Powers and trigonometry

	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static int Squared(this int a) => a * a;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Squared(this float a) => a * a;
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Squared(this double a) => a * a;

	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Sqrt(float a) => MathF.Sqrt(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Sqrt(double a) => Math.Sqrt(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Pow(this float a, float b) => MathF.Pow(a, b);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Pow(this double a, double b) => Math.Pow(a, b);
	public static float Log2(float a) => MathF.Log2(a);
	public static double Log2(double a) => Math.Log2(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Sin(float a) => MathF.Sin(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Sin(double a) => Math.Sin(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Cos(float a) => MathF.Cos(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Cos(double a) => Math.Cos(a);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Atan2(float y, float x) => MathF.Atan2(y, x);
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Atan2(double y, double x) => Math.Atan2(y, x);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void SinCos(float radians, out float sin, out float cos)
	{
		(sin, cos) = MathF.SinCos(radians);
	}

	/// <summary>
	/// Wraps an angle into (-π, π]: 3π/2 gives -π/2, -π gives π.
	/// </summary>
	public static float WrapAngle(float radians)
	{
		var r = radians % TwoPi;
		if (r <= -MathF.PI) r += TwoPi;
		else if (r > MathF.PI) r -= TwoPi;
		return r;
	}

	#endregion

	#region Clamping and wrapping

	public static int Clamp(this int value, int min, int max) => value < min ? min : value > max ? max : value;
	/// <summary>
	/// Same as Clamp, written value.ClampedTo(min, max).
	/// </summary>
	public static int ClampedTo(this int value, int min, int max) => Clamp(value, min, max);
	public static long Clamp(this long value, long min, long max) => value < min ? min : value > max ? max : value;
	public static float Clamp(this float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static double Clamp(this double value, double min, double max) => value < min ? min : value > max ? max : value;
	public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
		=> value.CompareTo(min) < 0 ? min : value.CompareTo(max) > 0 ? max : value;
	/// <summary>
	/// Clamps to the range, both ends included.
	/// </summary>
	public static int Clamp(this int value, in Range<int> range) => Clamp(value, range.Min, range.Max);
	public static float Clamp(this float value, in Range<float> range) => Clamp(value, range.Min, range.Max);

	public static float Clamp01(this float value) => Clamp(value, 0f, 1f);
	public static double Clamp01(double value) => Clamp(value, 0d, 1d);

	/// <summary>
	/// Wraps value into [minInclusive, maxInclusive], so Wrap(4, 0, 3) gives 0 and Wrap(-1, 0, 3)
	/// gives 3.
	/// </summary>
	public static int Wrap(this int value, int minInclusive, int maxInclusive)
	{
		var range = maxInclusive - minInclusive + 1;
		var r = (value - minInclusive) % range;
		if (r < 0) r += range;
		return minInclusive + r;
	}

	/// <summary>
	/// Wraps value into [0, count): Wrap(5, 5) gives 0, Wrap(-1, 5) gives 4.
	/// </summary>
	public static int Wrap(this int value, int count)
	{
		var r = value % count;
		return r < 0 ? r + count : r;
	}

	/// <summary>
	/// Wraps value into [min, max); max itself wraps to min.
	/// </summary>
	public static float Wrap(this float value, float min, float max)
	{
		var range = max - min;
		var r = (value - min) % range;
		if (r < 0) r += range;
		return min + r;
	}
	public static float Wrap(this float value, float max) => Wrap(value, 0f, max);

	#endregion

	#region Interpolation

	/// <summary>
	/// Interpolates with t clamped to [0, 1]; UnclampedLerp extrapolates.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static float Lerp(this float from, float to, float t) => from + (to - from) * Clamp01(t);
	public static double Lerp(double from, double to, double t) => from + (to - from) * Clamp01(t);
	public static byte Lerp(byte from, byte to, double t) => (byte)Math.Round(Lerp((double)from, to, t));
	public static sbyte Lerp(sbyte from, sbyte to, double t) => (sbyte)Math.Round(Lerp((double)from, to, t));
	public static short Lerp(short from, short to, double t) => (short)Math.Round(Lerp((double)from, to, t));
	public static ushort Lerp(ushort from, ushort to, double t) => (ushort)Math.Round(Lerp((double)from, to, t));
	public static int Lerp(int from, int to, double t) => (int)Math.Round(Lerp((double)from, to, t));
	public static uint Lerp(uint from, uint to, double t) => (uint)Math.Round(Lerp((double)from, to, t));
	public static long Lerp(long from, long to, double t) => (long)Math.Round(Lerp((double)from, to, t));
	public static ulong Lerp(ulong from, ulong to, double t) => (ulong)Math.Round(Lerp((double)from, to, t));
	/// <summary>
	/// The Lerp from the range's Min to its Max.
	/// </summary>
	public static float Lerp(Range<float> range, float t) => Lerp(range.Min, range.Max, t);
	public static int Lerp(Range<int> range, double t) => Lerp(range.Min, range.Max, t);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static float UnclampedLerp(float from, float to, float t) => from + (to - from) * t;
	public static double UnclampedLerp(double from, double to, double t) => from + (to - from) * t;
	public static float UnclampedLerp(Range<float> range, float t) => UnclampedLerp(range.Min, range.Max, t);

	/// <summary>
	/// Where value lies between from and to, clamped to [0, 1]. When from equals to the range is a
	/// step: 0 before it, 1 at or past it.
	/// </summary>
	public static float InverseLerp(float from, float to, float value) => Clamp01(UnclampedInverseLerp(from, to, value));
	public static double InverseLerp(double from, double to, double value) => Clamp01(UnclampedInverseLerp(from, to, value));
	public static float UnclampedInverseLerp(float from, float to, float value) => from == to ? (value < from ? 0f : 1f) : (value - from) / (to - from);
	public static double UnclampedInverseLerp(double from, double to, double value) => from == to ? (value < from ? 0d : 1d) : (value - from) / (to - from);
	/// <summary>
	/// The InverseLerp between the range's Min and its Max.
	/// </summary>
	public static float InverseLerp(Range<float> range, float value) => InverseLerp(range.Min, range.Max, value);
	public static float UnclampedInverseLerp(Range<float> range, float value) => UnclampedInverseLerp(range.Min, range.Max, value);

	/// <summary>
	/// Quadratic ease: slow start (EaseIn), slow end (EaseOut), or both (EaseInOut, a smoothstep).
	/// t is clamped to [0, 1].
	/// </summary>
	public static float EaseIn(float from, float to, float t)
	{
		t = Clamp01(t);
		return UnclampedLerp(from, to, t * t);
	}
	public static float EaseOut(float from, float to, float t)
	{
		t = 1 - Clamp01(t);
		return UnclampedLerp(from, to, 1 - t * t);
	}
	public static float EaseInOut(float from, float to, float t)
	{
		t = Clamp01(t);
		return UnclampedLerp(from, to, t * t * (3 - 2 * t));
	}
	public static double EaseIn(double from, double to, double t)
	{
		t = Clamp01(t);
		return UnclampedLerp(from, to, t * t);
	}
	public static double EaseOut(double from, double to, double t)
	{
		t = 1 - Clamp01(t);
		return UnclampedLerp(from, to, 1 - t * t);
	}
	public static double EaseInOut(double from, double to, double t)
	{
		t = Clamp01(t);
		return UnclampedLerp(from, to, t * t * (3 - 2 * t));
	}
	/// <summary>
	/// The byte forms (colour channels) ease in double and round to the nearest byte.
	/// </summary>
	public static byte EaseIn(byte from, byte to, double t) => (byte)Math.Round(EaseIn((double)from, to, t));
	public static byte EaseOut(byte from, byte to, double t) => (byte)Math.Round(EaseOut((double)from, to, t));
	public static byte EaseInOut(byte from, byte to, double t) => (byte)Math.Round(EaseInOut((double)from, to, t));
	public static float EaseIn(float t) => EaseIn(0f, 1f, t);
	public static float EaseOut(float t) => EaseOut(0f, 1f, t);
	public static float EaseInOut(float t) => EaseInOut(0f, 1f, t);

	/// <summary>
	/// Moves current toward target by at most maxDelta, never past it.
	/// </summary>
	public static float MoveToward(this float current, float target, float maxDelta)
	{
		if (MathF.Abs(target - current) <= maxDelta) return target;
		return current + MathF.Sign(target - current) * maxDelta;
	}
	public static double MoveToward(double current, double target, double maxDelta)
	{
		if (Math.Abs(target - current) <= maxDelta) return target;
		return current + Math.Sign(target - current) * maxDelta;
	}

	/// <summary>
	/// Corrects from toward to by the size of delta (a rate, so its sign does not matter), never
	/// overshooting.
	/// </summary>
	public static float ReconcileToward(float from, float to, float delta) => MoveToward(from, to, MathF.Abs(delta));

	/// <summary>
	/// The share of the remaining distance to cover in a frame of length deltaTime, when `factor`
	/// is the share covered per 1/60 s. The result does not depend on the frame rate: two frames
	/// of 1/120 s cover the same as one of 1/60 s.
	/// </summary>
	public static float SmoothDamp(Time deltaTime, float factor)
	{
		var keep = 1 - Clamp01(factor);
		return 1 - MathF.Pow(keep, (float)deltaTime * 60f);
	}

	#endregion

	/// <summary>
	/// A number of seconds as a Time: 0.1f.Seconds().
	/// </summary>
	public static Time Seconds(this float seconds) => new Time(seconds);

	#region Waves

	/// <summary>
	/// A smooth wave from 0 (at time 0) up to 1 (at half a period) and back, with the given period.
	/// </summary>
	public static float Wave(float time, float period) => 0.5f - 0.5f * MathF.Cos(time / period * TwoPi);

	/// <summary>
	/// A sine wave between -1 and 1 starting at 0, with the given period.
	/// </summary>
	public static float MirrorWave(float time, float period) => MathF.Sin(time / period * TwoPi);

	/// <summary>
	/// 1 during the first `onDuration` of each cycle and 0 during the following `offDuration`.
	/// </summary>
	public static float Blink(float time, float onDuration, float offDuration)
	{
		var phase = Wrap(time, onDuration + offDuration);
		return phase < onDuration ? 1f : 0f;
	}

	/// <summary>
	/// <see cref="Blink(float, float, float)"/> for <paramref name="count"/> cycles from time 0,
	/// and 0 from then on (and before time 0).
	/// </summary>
	public static float Blink(float time, float onDuration, float offDuration, int count)
	{
		if (time < 0 || time >= count * (onDuration + offDuration)) return 0f;
		return Blink(time, onDuration, offDuration);
	}

	/// <summary>
	/// A triangle wave that goes from min up to max and back, one unit of value per unit of t.
	/// </summary>
	public static float PingPong(float t, float min, float max)
	{
		var range = max - min;
		if (range <= 0) return min;
		var phase = Wrap(t, range * 2);
		return min + (phase <= range ? phase : range * 2 - phase);
	}

	#endregion
}
