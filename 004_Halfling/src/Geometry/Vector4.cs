/*
 * Vector4 is a value type of four float components, each marked [Serialize]. It supports
 * arithmetic on each component separately, a dot product and length, equality, an ordering by
 * component, and formatting. It also converts implicitly to and from System.Numerics.Vector4 and
 * from Vector3, and explicitly down to Vector3 and Vector2. Most operators and methods take their
 * arguments by `in`, so the struct is passed by reference without being copied.
 */
using System;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// A vector of 4 float components.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct Vector4 : IEquatable<Vector4>, IComparable<Vector4>, IComparable, IFormattable
    {
        public static readonly Vector4 Zero = new Vector4(0, 0, 0, 0);
        public static readonly Vector4 One = new Vector4(1, 1, 1, 1);

        [Serialize]
        public float X;
        [Serialize]
        public float Y;
        [Serialize]
        public float Z;
        [Serialize]
        public float W;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// Every component gets the same value: new Vector4(2) is (2, 2, 2, 2).
        /// </summary>
        public Vector4(float all)
        {
            X = all;
            Y = all;
            Z = all;
            W = all;
        }

        public readonly Vector4 Abs() => new Vector4(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z), MathF.Abs(W));

        public static Vector4 Abs(in Vector4 v) => v.Abs();

        /// <summary>
        /// Works per component.
        /// </summary>
        public static Vector4 Min(in Vector4 a, in Vector4 b) => new Vector4(Mathx.Min(a.X, b.X), Mathx.Min(a.Y, b.Y), Mathx.Min(a.Z, b.Z), Mathx.Min(a.W, b.W));
        /// <summary>
        /// The larger value is picked for each component on its own: Max((1,5,0,0), (3,2,0,0)) is
        /// (3,5,0,0).
        /// </summary>
        public static Vector4 Max(in Vector4 a, in Vector4 b) => new Vector4(Mathx.Max(a.X, b.X), Mathx.Max(a.Y, b.Y), Mathx.Max(a.Z, b.Z), Mathx.Max(a.W, b.W));

        /// <summary>
        /// t is clamped to [0, 1].
        /// </summary>
        public static Vector4 Lerp(in Vector4 from, in Vector4 to, float t) => new Vector4(Mathx.Lerp(from.X, to.X, t), Mathx.Lerp(from.Y, to.Y, t), Mathx.Lerp(from.Z, to.Z, t), Mathx.Lerp(from.W, to.W, t));

        /// <summary>
        /// The dot product of a vector with itself equals LengthSquared.
        /// </summary>
        public readonly float Dot(in Vector4 v) => X * v.X + Y * v.Y + Z * v.Z + W * v.W;

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, so a vector with a NaN component equals itself
        /// here but not under operator ==, which uses float ==.
        /// </summary>
        public readonly bool Equals(in Vector4 v) => X.Equals(v.X) && Y.Equals(v.Y) && Z.Equals(v.Z) && W.Equals(v.W);
        readonly bool IEquatable<Vector4>.Equals(Vector4 v) => Equals(in v);
        public override readonly bool Equals(object? obj) => obj is Vector4 v && Equals(in v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

        /// <summary>
        /// Orders by X first; later components only break ties.
        /// </summary>
        public readonly int CompareTo(in Vector4 v)
        {
            // The ordering is lexicographic: (1,9,9,9) sorts before (2,0,0,0) because X alone
            // decides, and Y, Z and W are compared only while the earlier components are equal.
            var cX = X.CompareTo(v.X);
            if (cX != 0) return cX;
            var cY = Y.CompareTo(v.Y);
            if (cY != 0) return cY;
            var cZ = Z.CompareTo(v.Z);
            if (cZ != 0) return cZ;
            return W.CompareTo(v.W);
        }
        readonly int IComparable<Vector4>.CompareTo(Vector4 v) => CompareTo(in v);
        /// <summary>
        /// The argument is unboxed, so anything other than a boxed Vector4 throws instead of being
        /// ordered.
        /// </summary>
        readonly int IComparable.CompareTo(object? obj) => CompareTo((Vector4)obj!);

        /// <summary>
        /// The doubled braces write literal braces, giving text such as {X=1, Y=2, Z=3, W=4},
        /// formatted in the current culture.
        /// </summary>
        public override readonly string ToString() => $"{{X={X}, Y={Y}, Z={Z}, W={W}}}";
        public readonly string ToString(string? format, IFormatProvider? provider)
            => $"{{X={X.ToString(format, provider)}, Y={Y.ToString(format, provider)}, Z={Z.ToString(format, provider)}, W={W.ToString(format, provider)}}}";

        /// <summary>
        /// Each component is compared with float ==, so a NaN component makes two vectors unequal,
        /// even when they are the same vector.
        /// </summary>
        public static bool operator ==(in Vector4 a, in Vector4 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        public static bool operator !=(in Vector4 a, in Vector4 b) => !(a == b);
        public static Vector4 operator +(in Vector4 a, in Vector4 b) => new Vector4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
        public static Vector4 operator -(in Vector4 a, in Vector4 b) => new Vector4(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
        /// <summary>
        /// This multiplies component by component, not as a dot product: (1,2,3,4) * (2,2,2,2) is
        /// (2,4,6,8).
        /// </summary>
        public static Vector4 operator *(in Vector4 a, in Vector4 b) => new Vector4(a.X * b.X, a.Y * b.Y, a.Z * b.Z, a.W * b.W);
        /// <summary>
        /// Each component is divided separately, so a zero component in b gives infinity or NaN in
        /// that component alone.
        /// </summary>
        public static Vector4 operator /(in Vector4 a, in Vector4 b) => new Vector4(a.X / b.X, a.Y / b.Y, a.Z / b.Z, a.W / b.W);
        /// <summary>
        /// The float remainder keeps the sign of the dividend: -5 % 3 is -2.
        /// </summary>
        public static Vector4 operator %(in Vector4 a, in Vector4 b) => new Vector4(a.X % b.X, a.Y % b.Y, a.Z % b.Z, a.W % b.W);
        public static Vector4 operator *(in Vector4 a, float b) => new Vector4(a.X * b, a.Y * b, a.Z * b, a.W * b);
        public static Vector4 operator /(in Vector4 a, float b) => new Vector4(a.X / b, a.Y / b, a.Z / b, a.W / b);
        public static Vector4 operator %(in Vector4 a, float b) => new Vector4(a.X % b, a.Y % b, a.Z % b, a.W % b);
        public static Vector4 operator *(float a, in Vector4 b) => new Vector4(a * b.X, a * b.Y, a * b.Z, a * b.W);
        public static Vector4 operator -(in Vector4 a) => new Vector4(-a.X, -a.Y, -a.Z, -a.W);

        public readonly float Length => MathF.Sqrt(LengthSquared);
        public readonly float LengthSquared => X * X + Y * Y + Z * Z + W * W;

        /// <summary>
        /// The components are copied one by one in each direction, so the two types convert into
        /// each other without loss.
        /// </summary>
        public static implicit operator System.Numerics.Vector4(in Vector4 v) => new System.Numerics.Vector4(v.X, v.Y, v.Z, v.W);
        public static implicit operator Vector4(in System.Numerics.Vector4 v) => new Vector4(v.X, v.Y, v.Z, v.W);
        /// <summary>
        /// W is dropped; the implicit conversion from Vector3 below sets W to 0, so a Vector3
        /// widened and then narrowed comes back unchanged.
        /// </summary>
        public static explicit operator Vector3(in Vector4 v) => new Vector3(v.X, v.Y, v.Z);
        public static implicit operator Vector4(in Vector3 v) => new Vector4(v.X, v.Y, v.Z, 0);
        /// <summary>
        /// Z and W are dropped, keeping only X and Y.
        /// </summary>
        public static explicit operator Vector2(in Vector4 v) => new Vector2(v.X, v.Y);
    }
}
