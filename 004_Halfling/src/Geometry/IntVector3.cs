/*
 * Holds a three-component integer vector whose X, Y and Z fields are the ones marked for
 * serialization. It gives the vector value equality, an ordering that compares X, then Y, then Z,
 * componentwise arithmetic in int, and conversions to and from Vector3 and IntVector2. Every
 * operator and helper builds a new value and leaves its operands unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// A vector of 3 int components.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct IntVector3 : IEquatable<IntVector3>, IComparable<IntVector3>, IComparable, IFormattable
    {
        public static readonly IntVector3 Zero = new IntVector3(0, 0, 0);
        public static readonly IntVector3 One = new IntVector3(1, 1, 1);

        [Serialize]
        public int X;
        [Serialize]
        public int Y;
        [Serialize]
        public int Z;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector3(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Fills all three components with one value, so new IntVector3(2) equals (2, 2, 2), the
        /// same way One is built with 1.
        /// </summary>
        public IntVector3(int all)
        {
            X = all;
            Y = all;
            Z = all;
        }

        /// <summary>
        /// Math.Abs of int.MinValue has no positive int to return and throws OverflowException, so
        /// a component equal to int.MinValue makes this method throw.
        /// </summary>
        public readonly IntVector3 Abs() => new IntVector3(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));

        public static IntVector3 Abs(in IntVector3 v) => v.Abs();

        /// <summary>
        /// Works per component.
        /// </summary>
        public static IntVector3 Min(in IntVector3 a, in IntVector3 b) => new IntVector3(Mathx.Min(a.X, b.X), Mathx.Min(a.Y, b.Y), Mathx.Min(a.Z, b.Z));
        public static IntVector3 Max(in IntVector3 a, in IntVector3 b) => new IntVector3(Mathx.Max(a.X, b.X), Mathx.Max(a.Y, b.Y), Mathx.Max(a.Z, b.Z));

        /// <summary>
        /// t is clamped to [0, 1].
        /// </summary>
        public static IntVector3 Lerp(in IntVector3 from, in IntVector3 to, double t) => new IntVector3(Mathx.Lerp(from.X, to.X, t), Mathx.Lerp(from.Y, to.Y, t), Mathx.Lerp(from.Z, to.Z, t));

        /// <summary>
        /// Sums the componentwise products in int, e.g. (1, 2, 3)·(4, 5, 6) = 4 + 10 + 18 = 32;
        /// unless the code is compiled as checked, a result past int.MaxValue wraps around.
        /// </summary>
        public readonly int Dot(in IntVector3 v) => X * v.X + Y * v.Y + Z * v.Z;

        public readonly bool Equals(in IntVector3 v) => X.Equals(v.X) && Y.Equals(v.Y) && Z.Equals(v.Z);
        readonly bool IEquatable<IntVector3>.Equals(IntVector3 v) => Equals(in v);
        public override readonly bool Equals(object? obj) => obj is IntVector3 v && Equals(in v);
        /// <summary>
        /// Combines the same three components that Equals compares, so equal vectors hash alike;
        /// System.HashCode is seeded per process, so the value changes between runs and must not be
        /// stored.
        /// </summary>
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);

        /// <summary>
        /// Orders by X first; later components only break ties.
        /// </summary>
        public readonly int CompareTo(in IntVector3 v)
        {
            // Example: (1, 9, 9) against (2, 0, 0) gives a negative result from X alone, while (1,
            // 2, 3) against (1, 2, 5) is only decided at Z.
            var cX = X.CompareTo(v.X);
            if (cX != 0) return cX;
            var cY = Y.CompareTo(v.Y);
            if (cY != 0) return cY;
            return Z.CompareTo(v.Z);
        }
        readonly int IComparable<IntVector3>.CompareTo(IntVector3 v) => CompareTo(in v);
        /// <summary>
        /// An object that is not a boxed IntVector3 fails the cast and throws, and null throws when
        /// it is unboxed.
        /// </summary>
        readonly int IComparable.CompareTo(object? obj) => CompareTo((IntVector3)obj!);

        /// <summary>
        /// The doubled braces print literal braces, so (1, 2, 3) becomes {X=1, Y=2, Z=3}.
        /// </summary>
        public override readonly string ToString() => $"{{X={X}, Y={Y}, Z={Z}}}";
        public readonly string ToString(string? format, IFormatProvider? provider)
            => $"{{X={X.ToString(format, provider)}, Y={Y.ToString(format, provider)}, Z={Z.ToString(format, provider)}}}";

        public static bool operator ==(in IntVector3 a, in IntVector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(in IntVector3 a, in IntVector3 b) => !(a == b);
        public static IntVector3 operator +(in IntVector3 a, in IntVector3 b) => new IntVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static IntVector3 operator -(in IntVector3 a, in IntVector3 b) => new IntVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static IntVector3 operator *(in IntVector3 a, in IntVector3 b) => new IntVector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        /// <summary>
        /// Integer division truncates toward zero in each component: (7, -7, 9) / (2, 2, 3) is (3,
        /// -3, 3), and a zero component in b throws DivideByZeroException.
        /// </summary>
        public static IntVector3 operator /(in IntVector3 a, in IntVector3 b) => new IntVector3(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
        /// <summary>
        /// The remainder takes the sign of the left operand: (7, -7, 9) % (2, 2, 4) is (1, -1, 1).
        /// </summary>
        public static IntVector3 operator %(in IntVector3 a, in IntVector3 b) => new IntVector3(a.X % b.X, a.Y % b.Y, a.Z % b.Z);
        public static IntVector3 operator *(in IntVector3 a, int b) => new IntVector3(a.X * b, a.Y * b, a.Z * b);
        public static IntVector3 operator /(in IntVector3 a, int b) => new IntVector3(a.X / b, a.Y / b, a.Z / b);
        public static IntVector3 operator %(in IntVector3 a, int b) => new IntVector3(a.X % b, a.Y % b, a.Z % b);
        public static IntVector3 operator *(int a, in IntVector3 b) => new IntVector3(a * b.X, a * b.Y, a * b.Z);
        /// <summary>
        /// In an unchecked context, -int.MinValue wraps back to int.MinValue, so that component
        /// keeps its sign.
        /// </summary>
        public static IntVector3 operator -(in IntVector3 a) => new IntVector3(-a.X, -a.Y, -a.Z);

        public static implicit operator Vector3(in IntVector3 v) => new Vector3(v.X, v.Y, v.Z);
        public static explicit operator IntVector3(in Vector3 v) => new IntVector3((int)v.X, (int)v.Y, (int)v.Z);
        /// <summary>
        /// Drops Z, which is why this conversion has to be explicit.
        /// </summary>
        public static explicit operator IntVector2(in IntVector3 v) => new IntVector2(v.X, v.Y);
        /// <summary>
        /// Sets Z to 0, so IntVector2 → IntVector3 → IntVector2 returns the same value, while the
        /// trip the other way loses Z.
        /// </summary>
        public static implicit operator IntVector3(in IntVector2 v) => new IntVector3(v.X, v.Y, 0);
    }
}
