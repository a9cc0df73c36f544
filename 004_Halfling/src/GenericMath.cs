/*
 * GenericMath<T> provides arithmetic, min/max, abs and lerp for a type parameter T by storing one
 * delegate per operation in static fields of each closed generic type. The static constructor runs
 * once for each T. It compares typeof(T) against a fixed set of numeric types plus Time, the
 * vector and the color types, and installs matching delegates; any other T gets delegates that
 * throw NotSupportedException and IsSupported is false. Setup can replace all ten delegates for
 * any T, built-in or not, and marks that T supported. The public operations do no work of their
 * own and just invoke the stored delegate.
 */
using System;

using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Halfling;

/// <summary>
/// Each closed type such as GenericMath&lt;int&gt; or GenericMath&lt;Vector2&gt; has its own copy
/// of every static field, so configuring one T never affects another.
/// </summary>
public static class GenericMath<T>
{
	/// <summary>
	/// Set by the static constructor when T matches one of its cases, and set to true by Setup;
	/// callers can test it before using a type that has no built-in case.
	/// </summary>
	public static bool IsSupported { get; private set; }

	/// <summary>
	/// The delegate fields are nullable in declaration, but every branch of the static constructor
	/// assigns all ten, which is why the call sites below use the null-forgiving operator.
	/// </summary>
	static Func<T, T, T>? s_add;
	static Func<T, T, T>? s_sub;
	static Func<T, T, T>? s_mult;
	static Func<T, T, T>? s_div;
	static Func<T, T, T>? s_mod;
	static Func<T, T>? s_neg;
	static Func<T, T, T>? s_min;
	static Func<T, T, T>? s_max;
	static Func<T, T>? s_abs;
	static Func<T, T, double, T>? s_lerp;

	/// <summary>
	/// Lambdas typed for a concrete type, such as Func&lt;byte, byte, byte&gt;, cannot be assigned
	/// to a Func&lt;T, T, T&gt; field. Each branch therefore writes through the closed type
	/// GenericMath&lt;byte&gt; and so on, which is the very class being initialised once the typeof
	/// check has matched.
	/// </summary>
	static GenericMath()
	{
		if (typeof(T) == typeof(byte))
		{
			GenericMath<T>.IsSupported = true;
			// Byte arithmetic is promoted to int, so the cast narrows the result back. In an
			// unchecked context overflow wraps: 200 + 100 gives 300, stored as 44.
			GenericMath<byte>.s_add = (a, b) => (byte)(a + b);
			GenericMath<byte>.s_sub = (a, b) => (byte)(a - b);
			GenericMath<byte>.s_mult = (a, b) => (byte)(a * b);
			// For every integer type, a zero divisor in Div or Mod throws DivideByZeroException
			// from the built-in operator.
			GenericMath<byte>.s_div = (a, b) => (byte)(a / b);
			GenericMath<byte>.s_mod = (a, b) => (byte)(a % b);
			// Negating an unsigned byte goes through int and wraps on the cast back, so 1 becomes
			// 255.
			GenericMath<byte>.s_neg = (a) => (byte)-a;
			// Mathx.Min and Mathx.Max are method groups; the compiler picks the overload whose
			// signature matches the field's delegate type, here the byte one.
			GenericMath<byte>.s_min = Mathx.Min;
			GenericMath<byte>.s_max = Mathx.Max;
			// An unsigned value is already its own absolute value, so abs is the identity for
			// byte, ushort, uint and ulong.
			GenericMath<byte>.s_abs = (a) => a;
			GenericMath<byte>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(sbyte))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<sbyte>.s_add = (a, b) => (sbyte)(a + b);
			GenericMath<sbyte>.s_sub = (a, b) => (sbyte)(a - b);
			GenericMath<sbyte>.s_mult = (a, b) => (sbyte)(a * b);
			GenericMath<sbyte>.s_div = (a, b) => (sbyte)(a / b);
			GenericMath<sbyte>.s_mod = (a, b) => (sbyte)(a % b);
			GenericMath<sbyte>.s_neg = (a) => (sbyte)-a;
			GenericMath<sbyte>.s_min = Mathx.Min;
			GenericMath<sbyte>.s_max = Mathx.Max;
			GenericMath<sbyte>.s_abs = Halfling.Mathx.Abs;
			GenericMath<sbyte>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(short))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<short>.s_add = (a, b) => (short)(a + b);
			GenericMath<short>.s_sub = (a, b) => (short)(a - b);
			GenericMath<short>.s_mult = (a, b) => (short)(a * b);
			GenericMath<short>.s_div = (a, b) => (short)(a / b);
			GenericMath<short>.s_mod = (a, b) => (short)(a % b);
			GenericMath<short>.s_neg = (a) => (short)-a;
			GenericMath<short>.s_min = Mathx.Min;
			GenericMath<short>.s_max = Mathx.Max;
			GenericMath<short>.s_abs = Halfling.Mathx.Abs;
			GenericMath<short>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(ushort))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<ushort>.s_add = (a, b) => (ushort)(a + b);
			GenericMath<ushort>.s_sub = (a, b) => (ushort)(a - b);
			GenericMath<ushort>.s_mult = (a, b) => (ushort)(a * b);
			GenericMath<ushort>.s_div = (a, b) => (ushort)(a / b);
			GenericMath<ushort>.s_mod = (a, b) => (ushort)(a % b);
			// As with byte, negation wraps through int: 1 becomes 65535.
			GenericMath<ushort>.s_neg = (a) => (ushort)-a;
			GenericMath<ushort>.s_min = Mathx.Min;
			GenericMath<ushort>.s_max = Mathx.Max;
			GenericMath<ushort>.s_abs = (a) => a;
			GenericMath<ushort>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(int))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<int>.s_add = (a, b) => (int)(a + b);
			GenericMath<int>.s_sub = (a, b) => (int)(a - b);
			GenericMath<int>.s_mult = (a, b) => (int)(a * b);
			GenericMath<int>.s_div = (a, b) => (int)(a / b);
			GenericMath<int>.s_mod = (a, b) => (int)(a % b);
			GenericMath<int>.s_neg = (a) => (int)-a;
			GenericMath<int>.s_min = Mathx.Min;
			GenericMath<int>.s_max = Mathx.Max;
			GenericMath<int>.s_abs = Halfling.Mathx.Abs;
			GenericMath<int>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(uint))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<uint>.s_add = (a, b) => (uint)(a + b);
			GenericMath<uint>.s_sub = (a, b) => (uint)(a - b);
			GenericMath<uint>.s_mult = (a, b) => (uint)(a * b);
			GenericMath<uint>.s_div = (a, b) => (uint)(a / b);
			GenericMath<uint>.s_mod = (a, b) => (uint)(a % b);
			// Negation reinterprets the bits as int, negates, and converts back, giving the
			// two's-complement result: 1 becomes 4294967295.
			GenericMath<uint>.s_neg = (a) => (uint)-(int)a;
			GenericMath<uint>.s_min = Mathx.Min;
			GenericMath<uint>.s_max = Mathx.Max;
			GenericMath<uint>.s_abs = (a) => a;
			GenericMath<uint>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(long))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<long>.s_add = (a, b) => (long)(a + b);
			GenericMath<long>.s_sub = (a, b) => (long)(a - b);
			GenericMath<long>.s_mult = (a, b) => (long)(a * b);
			GenericMath<long>.s_div = (a, b) => (long)(a / b);
			GenericMath<long>.s_mod = (a, b) => (long)(a % b);
			GenericMath<long>.s_neg = (a) => (long)-a;
			GenericMath<long>.s_min = Mathx.Min;
			GenericMath<long>.s_max = Mathx.Max;
			GenericMath<long>.s_abs = Halfling.Mathx.Abs;
			GenericMath<long>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(ulong))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<ulong>.s_add = (a, b) => (ulong)(a + b);
			GenericMath<ulong>.s_sub = (a, b) => (ulong)(a - b);
			GenericMath<ulong>.s_mult = (a, b) => (ulong)(a * b);
			GenericMath<ulong>.s_div = (a, b) => (ulong)(a / b);
			GenericMath<ulong>.s_mod = (a, b) => (ulong)(a % b);
			// C# defines no unary minus for ulong, so the value is cast to long before negating; 1
			// becomes 18446744073709551615.
			GenericMath<ulong>.s_neg = (a) => (ulong)-(long)a;
			GenericMath<ulong>.s_min = Mathx.Min;
			GenericMath<ulong>.s_max = Mathx.Max;
			GenericMath<ulong>.s_abs = (a) => a;
			GenericMath<ulong>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(float))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<float>.s_add = (a, b) => (float)(a + b);
			GenericMath<float>.s_sub = (a, b) => (float)(a - b);
			GenericMath<float>.s_mult = (a, b) => (float)(a * b);
			GenericMath<float>.s_div = (a, b) => (float)(a / b);
			GenericMath<float>.s_mod = (a, b) => (float)(a % b);
			GenericMath<float>.s_neg = (a) => (float)-a;
			GenericMath<float>.s_min = Mathx.Min;
			GenericMath<float>.s_max = Mathx.Max;
			GenericMath<float>.s_abs = Halfling.Mathx.Abs;
			// The interpolated result is cast back to float, so lerp for float loses any precision
			// the call produced beyond single precision.
			GenericMath<float>.s_lerp = (a, b, t) => (float)Mathx.Lerp(a, b, t);
		}
		else if (typeof(T) == typeof(double))
		{
			GenericMath<T>.IsSupported = true;
			// Double arithmetic stays in double, so no casts are needed; division by zero yields
			// infinity or NaN rather than throwing.
			GenericMath<double>.s_add = (a, b) => a + b;
			GenericMath<double>.s_sub = (a, b) => a - b;
			GenericMath<double>.s_mult = (a, b) => a * b;
			GenericMath<double>.s_div = (a, b) => a / b;
			GenericMath<double>.s_mod = (a, b) => a % b;
			GenericMath<double>.s_neg = (a) => -a;
			GenericMath<double>.s_min = Mathx.Min;
			GenericMath<double>.s_max = Mathx.Max;
			GenericMath<double>.s_abs = Halfling.Mathx.Abs;
			GenericMath<double>.s_lerp = Mathx.Lerp;
		}
		else if (typeof(T) == typeof(decimal))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<decimal>.s_add = (a, b) => (decimal)(a + b);
			GenericMath<decimal>.s_sub = (a, b) => (decimal)(a - b);
			GenericMath<decimal>.s_mult = (a, b) => (decimal)(a * b);
			GenericMath<decimal>.s_div = (a, b) => (decimal)(a / b);
			GenericMath<decimal>.s_mod = (a, b) => (decimal)(a % b);
			GenericMath<decimal>.s_neg = (a) => (decimal)-a;
			// Decimal uses System.Math, which has decimal overloads of Min, Max and Abs.
			GenericMath<decimal>.s_min = Math.Min;
			GenericMath<decimal>.s_max = Math.Max;
			GenericMath<decimal>.s_abs = Math.Abs;
			// Decimal lerp round-trips through double, so results carry only double precision.
			// Converting a NaN, infinite or out-of-range double back to decimal throws
			// OverflowException.
			GenericMath<decimal>.s_lerp = (a, b, t) => (decimal)Mathx.Lerp((double)a, (double)b, t);
		}
		else if (typeof(T) == typeof(Time))
		{
			GenericMath<T>.IsSupported = true;
			// Each Time operation computes a seconds value from its operands and rebuilds a Time
			// with Time.FromSeconds. This holds for min, max, abs and lerp too.
			GenericMath<Time>.s_add = (a, b) => Time.FromSeconds(a + b);
			GenericMath<Time>.s_sub = (a, b) => Time.FromSeconds(a - b);
			GenericMath<Time>.s_mult = (a, b) => Time.FromSeconds(a * b);
			GenericMath<Time>.s_div = (a, b) => Time.FromSeconds(a / b);
			GenericMath<Time>.s_mod = (a, b) => Time.FromSeconds(a % b);
			GenericMath<Time>.s_neg = (a) => Time.FromSeconds(-a);
			GenericMath<Time>.s_min = (a, b) => Time.FromSeconds(Mathx.Min(a, b));
			GenericMath<Time>.s_max = (a, b) => Time.FromSeconds(Mathx.Max(a, b));
			GenericMath<Time>.s_abs = (a) => Time.FromSeconds(Halfling.Mathx.Abs(a));
			GenericMath<Time>.s_lerp = (a, b, t) => Time.FromSeconds(Mathx.Lerp(a, b, t));
		}
		else if (typeof(T) == typeof(Vector2))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<Vector2>.s_add = (a, b) => a + b;
			GenericMath<Vector2>.s_sub = (a, b) => a - b;
			GenericMath<Vector2>.s_mult = (a, b) => a * b;
			GenericMath<Vector2>.s_div = (a, b) => a / b;
			// Modulo is built component by component. Each component takes the sign of its
			// dividend, as C# % does: (5, -5) % (3, 3) gives (2, -2).
			GenericMath<Vector2>.s_mod = (a, b) => new Vector2(a.X % b.X, a.Y % b.Y);
			GenericMath<Vector2>.s_neg = (a) => -a;
			GenericMath<Vector2>.s_min = (a, b) => Vector2.Min(a, b);
			GenericMath<Vector2>.s_max = (a, b) => Vector2.Max(a, b);
			GenericMath<Vector2>.s_abs = (a) => Vector2.Abs(a);
			// The double weight is narrowed to float for Vector2.Lerp; the Vector3 and Vector4
			// cases do the same.
			GenericMath<Vector2>.s_lerp = (a, b, t) => Vector2.Lerp(a, b, (float)t);
		}
		else if (typeof(T) == typeof(IntVector2))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<IntVector2>.s_add = (a, b) => a + b;
			GenericMath<IntVector2>.s_sub = (a, b) => a - b;
			GenericMath<IntVector2>.s_mult = (a, b) => a * b;
			GenericMath<IntVector2>.s_div = (a, b) => a / b;
			// The integer vector types use their own % operator rather than a per-component
			// lambda, and their Lerp receives the double weight unchanged.
			GenericMath<IntVector2>.s_mod = (a, b) => a % b;
			GenericMath<IntVector2>.s_neg = (a) => -a;
			GenericMath<IntVector2>.s_min = (a, b) => IntVector2.Min(a, b);
			GenericMath<IntVector2>.s_max = (a, b) => IntVector2.Max(a, b);
			GenericMath<IntVector2>.s_abs = (a) => IntVector2.Abs(a);
			GenericMath<IntVector2>.s_lerp = (a, b, t) => IntVector2.Lerp(a, b, t);
		}
		else if (typeof(T) == typeof(Vector3))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<Vector3>.s_add = (a, b) => a + b;
			GenericMath<Vector3>.s_sub = (a, b) => a - b;
			GenericMath<Vector3>.s_mult = (a, b) => a * b;
			GenericMath<Vector3>.s_div = (a, b) => a / b;
			GenericMath<Vector3>.s_mod = (a, b) => new Vector3(a.X % b.X, a.Y % b.Y, a.Z % b.Z);
			GenericMath<Vector3>.s_neg = (a) => -a;
			GenericMath<Vector3>.s_min = (a, b) => Vector3.Min(a, b);
			GenericMath<Vector3>.s_max = (a, b) => Vector3.Max(a, b);
			GenericMath<Vector3>.s_abs = (a) => Vector3.Abs(a);
			GenericMath<Vector3>.s_lerp = (a, b, t) => Vector3.Lerp(a, b, (float)t);
		}
		else if (typeof(T) == typeof(IntVector3))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<IntVector3>.s_add = (a, b) => a + b;
			GenericMath<IntVector3>.s_sub = (a, b) => a - b;
			GenericMath<IntVector3>.s_mult = (a, b) => a * b;
			GenericMath<IntVector3>.s_div = (a, b) => a / b;
			GenericMath<IntVector3>.s_mod = (a, b) => a % b;
			GenericMath<IntVector3>.s_neg = (a) => -a;
			GenericMath<IntVector3>.s_min = (a, b) => IntVector3.Min(a, b);
			GenericMath<IntVector3>.s_max = (a, b) => IntVector3.Max(a, b);
			GenericMath<IntVector3>.s_abs = (a) => IntVector3.Abs(a);
			GenericMath<IntVector3>.s_lerp = (a, b, t) => IntVector3.Lerp(a, b, t);
		}
		else if (typeof(T) == typeof(Vector4))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<Vector4>.s_add = (a, b) => a + b;
			GenericMath<Vector4>.s_sub = (a, b) => a - b;
			GenericMath<Vector4>.s_mult = (a, b) => a * b;
			GenericMath<Vector4>.s_div = (a, b) => a / b;
			GenericMath<Vector4>.s_mod = (a, b) => new Vector4(a.X % b.X, a.Y % b.Y, a.Z % b.Z, a.W % b.W);
			GenericMath<Vector4>.s_neg = (a) => -a;
			GenericMath<Vector4>.s_min = (a, b) => Vector4.Min(a, b);
			GenericMath<Vector4>.s_max = (a, b) => Vector4.Max(a, b);
			GenericMath<Vector4>.s_abs = (a) => Vector4.Abs(a);
			GenericMath<Vector4>.s_lerp = (a, b, t) => Vector4.Lerp(a, b, (float)t);
		}
		else if (typeof(T) == typeof(IntVector4))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<IntVector4>.s_add = (a, b) => a + b;
			GenericMath<IntVector4>.s_sub = (a, b) => a - b;
			GenericMath<IntVector4>.s_mult = (a, b) => a * b;
			GenericMath<IntVector4>.s_div = (a, b) => a / b;
			GenericMath<IntVector4>.s_mod = (a, b) => a % b;
			GenericMath<IntVector4>.s_neg = (a) => -a;
			GenericMath<IntVector4>.s_min = (a, b) => IntVector4.Min(a, b);
			GenericMath<IntVector4>.s_max = (a, b) => IntVector4.Max(a, b);
			GenericMath<IntVector4>.s_abs = (a) => IntVector4.Abs(a);
			GenericMath<IntVector4>.s_lerp = (a, b, t) => IntVector4.Lerp(a, b, t);
		}
		else if (typeof(T) == typeof(Color))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<Color>.s_add = (a, b) => a + b;
			GenericMath<Color>.s_sub = (a, b) => a - b;
			GenericMath<Color>.s_mult = (a, b) => a * b;
			GenericMath<Color>.s_div = (a, b) => a / b;
			// Color modulo is assembled per channel with a target-typed constructor over R, G, B
			// and A.
			GenericMath<Color>.s_mod = (a, b) => new(a.R % b.R, a.G % b.G, a.B % b.B, a.A % b.A);
			GenericMath<Color>.s_neg = (a) => -a;
			GenericMath<Color>.s_min = Color.Min;
			GenericMath<Color>.s_max = Color.Max;
			GenericMath<Color>.s_abs = Color.Abs;
			GenericMath<Color>.s_lerp = (a, b, t) => Color.Lerp(a, b, t);
		}
		else if (typeof(T) == typeof(IntColor))
		{
			GenericMath<T>.IsSupported = true;
			GenericMath<IntColor>.s_add = (a, b) => a + b;
			GenericMath<IntColor>.s_sub = (a, b) => a - b;
			GenericMath<IntColor>.s_mult = (a, b) => a * b;
			GenericMath<IntColor>.s_div = (a, b) => a / b;
			GenericMath<IntColor>.s_mod = (a, b) => a % b;
			GenericMath<IntColor>.s_neg = (a) => -a;
			GenericMath<IntColor>.s_min = IntColor.Min;
			GenericMath<IntColor>.s_max = IntColor.Max;
			GenericMath<IntColor>.s_abs = IntColor.Abs;
			// IntColor.Lerp is bound as a method group, so it must have a signature matching
			// (IntColor, IntColor, double).
			GenericMath<IntColor>.s_lerp = IntColor.Lerp;
		}
		else
		{
			// Any other T lands here. Each operation throws NotSupportedException when called, not
			// when the type is first touched, so errors surface only on first use unless
			// IsSupported is checked or Setup is called beforehand.
			GenericMath<T>.IsSupported = false;
			GenericMath<T>.s_add = (a, b) => throw new NotSupportedException();
			GenericMath<T>.s_sub = (a, b) => throw new NotSupportedException();
			GenericMath<T>.s_mult = (a, b) => throw new NotSupportedException();
			GenericMath<T>.s_div = (a, b) => throw new NotSupportedException();
			GenericMath<T>.s_mod = (a, b) => throw new NotSupportedException();
			GenericMath<T>.s_neg = (a) => throw new NotSupportedException();
			GenericMath<T>.s_min = (a, b) => throw new NotSupportedException();
			GenericMath<T>.s_max = (a, b) => throw new NotSupportedException();
			GenericMath<T>.s_abs = (a) => throw new NotSupportedException();
			GenericMath<T>.s_lerp = (a, b, t) => throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Sets up custom math functions.
	/// </summary>
	/// <param name="add">The add function.</param>
	/// <param name="sub">The subtract function.</param>
	/// <param name="mult">The multiply function.</param>
	/// <param name="div">The divide function.</param>
	/// <param name="mod">The modulo function.</param>
	/// <param name="neg">The negation function.</param>
	/// <param name="min">The min function.</param>
	/// <param name="max">The max function.</param>
	/// <param name="abs">The absolute value function.</param>
	/// <param name="lerp">The lerp function.</param>
	/// <exception cref="ArgumentNullException">Thrown when any of the parameters are null.</exception>
	public static void Setup(Func<T, T, T> add,
		Func<T, T, T> sub,
		Func<T, T, T> mult,
		Func<T, T, T> div,
		Func<T, T, T> mod,
		Func<T, T> neg,
		Func<T, T, T> min,
		Func<T, T, T> max,
		Func<T, T> abs,
		Func<T, T, double, T> lerp)
	{
		// Accessing this static method first runs the static constructor for T, so Setup always
		// overwrites whatever the constructor installed. This includes the built-in delegates for
		// types like int. The replacement is global for that T for the rest of the process.
		GenericMath<T>.IsSupported = true;
		// Each argument is checked separately, and the exception names the first null parameter
		// met in declaration order.
		GenericMath<T>.s_add = add ?? throw new ArgumentNullException(nameof(add));
		GenericMath<T>.s_sub = sub ?? throw new ArgumentNullException(nameof(sub));
		GenericMath<T>.s_mult = mult ?? throw new ArgumentNullException(nameof(mult));
		GenericMath<T>.s_div = div ?? throw new ArgumentNullException(nameof(div));
		GenericMath<T>.s_mod = mod ?? throw new ArgumentNullException(nameof(mod));
		GenericMath<T>.s_neg = neg ?? throw new ArgumentNullException(nameof(neg));
		GenericMath<T>.s_min = min ?? throw new ArgumentNullException(nameof(min));
		GenericMath<T>.s_max = max ?? throw new ArgumentNullException(nameof(max));
		GenericMath<T>.s_abs = abs ?? throw new ArgumentNullException(nameof(abs));
		GenericMath<T>.s_lerp = lerp ?? throw new ArgumentNullException(nameof(lerp));
	}

	public static T Add(T a, T b)
	{
		// All of the following wrappers share one pattern: read the delegate field for T and
		// invoke it. Behaviour on overflow, zero or unsupported T is whatever that delegate does.
		return GenericMath<T>.s_add!(a, b);
	}

	public static T Sub(T a, T b)
	{
		return GenericMath<T>.s_sub!(a, b);
	}

	public static T Mult(T a, T b)
	{
		return GenericMath<T>.s_mult!(a, b);
	}

	public static T Div(T a, T b)
	{
		// Division by zero throws for integer types and decimal, but gives infinity or NaN for
		// float and double.
		return GenericMath<T>.s_div!(a, b);
	}

	public static T Mod(T a, T b)
	{
		// For int, the result keeps the sign of the dividend: Mod(-7, 3) is -1, not 2.
		return GenericMath<T>.s_mod!(a, b);
	}

	public static T Neg(T a)
	{
		// For unsigned types, this wraps rather than failing: Neg of a uint 1 is 4294967295.
		return GenericMath<T>.s_neg!(a);
	}

	public static T Min(T a, T b)
	{
		return GenericMath<T>.s_min!(a, b);
	}

	public static T Max(T a, T b)
	{
		return GenericMath<T>.s_max!(a, b);
	}

	public static T Abs(T a)
	{
		// For unsigned types, this returns its input unchanged.
		return GenericMath<T>.s_abs!(a);
	}

	/// <summary>
	/// Linearly interpolates between two elements.
	/// </summary>
	/// <param name="from">Starting value.</param>
	/// <param name="to">Ending value.</param>
	/// <param name="t">Value between 0 and 1 indicating the weight of <paramref name="to"/>.</param>
	/// <returns>The linearly interpolated value.</returns>
	public static T Lerp(T from, T to, double t)
	{
		// This method passes t through without clamping. Whether values outside 0 to 1 extrapolate
		// depends on the function stored for T.
		return GenericMath<T>.s_lerp!(from, to, t);
	}
}
