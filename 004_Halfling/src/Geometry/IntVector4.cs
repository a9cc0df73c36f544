/*
 * Defines a four-integer value type with component-wise arithmetic, lexicographic ordering,
 * hashing, conversions to and from 2D, 3D, floating-point and tuple forms, and swizzle properties
 * that read or reassign the components in any order. Every constructor funnels into the
 * four-argument one, and every operator builds a new value instead of changing an operand, while
 * the swizzle setters, the editor callback and the ReadContentFrom methods write the four fields
 * of the instance in place. The binary and ObjectBits writers and readers all use the same fixed
 * X, Y, Z, W order, so data written by one WriteTo must be read back by the matching
 * ReadContentFrom. The text serializer writes either an indexed list or a reflective form, and
 * reads back either a named group or an indexed list. All arithmetic follows ordinary int rules,
 * so division and modulo truncate and throw on zero divisors.
 */
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Halfling.Geometry
{
    [ReflectiveSerialization(Explicit = true)]
    public partial struct IntVector4 : IComparable, IFormattable, IBinarySerializable, IBaseSerializable<BinarySerializer, BinaryWriter>, IBinaryContentDeserializable, IBaseContentDeserializable<BinarySerializer, BinaryReader>
    {
        /// <summary>
        /// A unit integer value.
        /// </summary>
        public static readonly IntVector4 One = new IntVector4(1, 1, 1, 1);

        /// <summary>
        /// Creates an integer vector of the given 4 integer values.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="w"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector4(int x, int y, int z, int w)
        {
            // Every other constructor shown chains here through this(...), so any change to how
            // the four fields are filled belongs in this body. The mixed-dimension overloads only
            // decide which parts of their inputs land in which slot; for example new
            // IntVector4(new IntVector3(1, 2, 3), new IntVector2(4, 5)) arrives here as (1, 2, 4,
            // 5), because that overload reads only the X and Y of the 3D vector and drops its Z.
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.W = w;
        }

        /// <summary>
        /// Creates an integer vector where all 4 elements have the given value.
        /// </summary>
        /// <param name="xyzw"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector4(int xyzw) : this(xyzw, xyzw, xyzw, xyzw) { }

        /// <summary>
        /// Creates an integer vector out of 4 values, where the first value is given by the first element of an integer-2D vector and the second value is given by the second element of an integer-2D vector.
        /// </summary>
        /// <param name="xy">An integer 2D vector containing 2 values.</param>
        /// <param name="z">A third value.</param>
        /// <param name="w"> 4th value.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector4(in IntVector2 xy, int z, int w) : this(xy.X, xy.Y, z, w) { }

        /// <summary>
        /// Creates an integer vector out of 4 values, where the second value is given by the first element of an integer-2D vector, and the third value is given by the second element of an integer-2D vector.
        /// </summary>
        /// <param name="x">The first value.</param>
        /// <param name="yz">An integer 2D vector containing 2 values.</param>
        /// <param name="w">A 4th value.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector4(int x, in IntVector2 yz, int w) : this(x, yz.X, yz.Y, w) { }

        /// <summary>
        /// Creates an integer vector out of 4 values, where the third value is given by the first element of an integer-2D vector, and the fourth value is given by the second element of an integer-2D vector.
        /// </summary>
        /// <param name="x">The first value.</param>
        /// <param name="y">A second value.</param>
        /// <param name="zw">An integer 2D vector containing 2 values.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector4(int x, int y, in IntVector2 zw) : this(x, y, zw.X, zw.Y) { }

        /// <summary>
        /// Creates a integer vector out of 4 values, where the first 3 values are given by the elements of an integer-3D vector, and the fourth value is a given value.
        /// </summary>
        /// <param name="xyz">An integer 3D vector containing 3 values.</param>
        /// <param name="w">The 4th value.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector4(in IntVector3 xyz, int w) : this(xyz.X, xyz.Y, xyz.Z, w) { }

        /// <summary>
        /// Creates a integer vector out of 4 values, where the first value is a given value, and the second to fourth values are given by the elements of an integer-3D vector.
        /// </summary>
        /// <param name="x">The first value.</param>
        /// <param name="yzw">An integer 3D vector containing 3 values.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector4(int x, in IntVector3 yzw) : this(x, yzw.X, yzw.Y, yzw.Z) { }

        /// <summary>
        /// Creates a integer vector out of 4 values, where the first 2 values are given by the first 2 elements of an integer-3D vector, and the third and fourth values are given by the elements of an integer-2D vector.
        /// </summary>
        /// <param name="xy">An integer 3D vector whose first 2 values are used.</param>
        /// <param name="zw">An integer 2D vector containing the second 2 values.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntVector4(in IntVector3 xy, in IntVector2 zw) : this(xy.X, xy.Y, zw.X, zw.Y) { }

        /// <summary>
        /// Decomposes this integer vector to 4 output variables.
        /// </summary>
        /// <param name="x">Will be set to the first value of the integer vector.</param>
        /// <param name="y">Will be set to the second value of the integer vector.</param>
        /// <param name="z">Will be set to the third value of the integer vector.</param>
        /// <param name="w">Will be set to the fourth value of the integer vector.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly void Deconstruct(out int x, out int y, out int z, out int w)
        {
            // Lets callers use positional deconstruction, e.g. var (a, b, c, d) = new
            // IntVector4(1, 2, 3, 4) gives a = 1, b = 2, c = 3, d = 4. The method is marked
            // readonly, so calling it on a readonly field or an in parameter needs no defensive
            // copy of the struct.
            x = X;
            y = Y;
            z = Z;
            w = W;
        }

        /// <summary>
        /// Returns false for null and for a boxed value of any other type, even one with an
        /// implicit conversion to this struct such as an IntVector3 or a four-int tuple, because
        /// the type test does not apply user-defined conversions.
        /// </summary>
        public override readonly bool Equals(object obj)
        {
            if (obj is IntVector4)
            {
                // Unboxing copies the value out of the object, and the copy is then passed by
                // reference to the typed overload so the field comparison lives in a single place.
                IntVector4 v1 = (IntVector4)obj;
                return Equals(in v1);
            }

            return false;
        }

        /// <summary>
        /// Determines whether the specified integer vector is equal to this instance.
        /// </summary>
        /// <param name="v">The 4D integer vector to compare with this instance.</param>
        /// <returns>True if the specified vector is equal to this instance; False otherwise.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Equals(in IntVector4 v)
        {
            // Two vectors are equal only when all four fields match; the && chain stops at the
            // first mismatch. The result always agrees with operator == and with GetHashCode,
            // which keeps dictionary and set lookups consistent.
            return (
                X.Equals(v.X) &&
                Y.Equals(v.Y) &&
                Z.Equals(v.Z) &&
                W.Equals(v.W));
        }

        /// <summary>
        /// Gives generic collections and EqualityComparer&lt;IntVector4&gt;.Default a comparison
        /// path without boxing; it forwards the argument to the by-reference Equals overload, so
        /// there is one definition of equality.
        /// </summary>
        readonly bool System.IEquatable<IntVector4>.Equals(IntVector4 other) => Equals(other);

        /// <summary>
        /// Used by non-generic sorting and comparison code that only knows the object type. The
        /// argument is unboxed without a type check, so a null argument throws
        /// NullReferenceException and an object of another type throws InvalidCastException rather
        /// than returning a value.
        /// </summary>
        readonly int IComparable.CompareTo(object obj)
        {
            IntVector4 v1 = (IntVector4)obj;
            // Forwards to the typed lexicographic comparison so both interface paths order vectors
            // identically.
            return this.CompareTo(in v1);
        }

        /// <summary>
        /// Compares this instance to a specified 4D integer vector and returns a value indicating whether this instance is equal to, less than, or greater than the specified vector.
        /// </summary>
        /// <param name="v">A 4D integer vector to compare this instance to.</param>
        /// <returns>Less than zero if this instance is less than v; zero if this instance is equal to v; greater than zero if this instance is greater than v.</returns>
        public readonly int CompareTo(in IntVector4 v)
        {
            // Orders vectors lexicographically: X decides first, and each later axis is consulted
            // only when every earlier one is equal. For example (1, 5, 0, 0) against (1, 3, 9, 9)
            // ties on X, then Y gives 5 > 3, so the result is positive and Z and W are never
            // examined. This ordering is not a comparison of magnitudes.
            int result;

            result = X.CompareTo(v.X);
            // Returning as soon as an axis differs is what makes X the most significant key;
            // removing these early returns would let later axes overwrite the decision.
            if (result != 0) return result;

            result = Y.CompareTo(v.Y);
            if (result != 0) return result;

            result = Z.CompareTo(v.Z);
            if (result != 0) return result;

            // W settles the order only when X, Y and Z are all equal, e.g. (0, 0, 0, -1) sorts
            // before (0, 0, 0, 0); a zero result here means all four fields are equal, which
            // matches Equals.
            return W.CompareTo(v.W);
        }

        /// <summary>
        /// Generic comparison entry point, used by Comparer&lt;IntVector4&gt;.Default in sorted
        /// collections and List sorting; it forwards to the same lexicographic comparison as the
        /// non-generic path.
        /// </summary>
        int IComparable<IntVector4>.CompareTo(IntVector4 other) => CompareTo(other);

        /// <summary>
        /// Returns hash-code for this integer vector.
        /// </summary>
        /// <returns>A hash-code for this instance, which is suitable for use in hashing algorithms and data structures such as hash table.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override readonly int GetHashCode()
        {
            // Combines the four fields with the multiply-by-23, seed-17 scheme, so the position of
            // each value matters and (1, 2, 0, 0) hashes differently from (2, 1, 0, 0). Worked for
            // One: 17*23+1 = 392, 392*23+1 = 9017, 9017*23+1 = 207392, 207392*23+1 = 4770017,
            // since an int's hash code is its own value.
            int hash = 17;
            // Large field values make the running product exceed the int range; in the default
            // unchecked context it wraps around instead of throwing, which is harmless for a hash
            // as long as equal vectors still produce equal results.
            hash = hash * 23 + X.GetHashCode();
            hash = hash * 23 + Y.GetHashCode();
            hash = hash * 23 + Z.GetHashCode();
            hash = hash * 23 + W.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Reflects the 4D integer vector about the origin and changes it direction while keeping its magnitude.
        /// </summary>
        /// <returns>A 4D integer vector reflected about the origin.</returns>
        public readonly IntVector4 Reflect(in IntVector4 normal)
        {
            // Subtracts twice the projection onto normal, computed as v - 2(v·n)n with integer
            // math. With v = (1, -1, 0, 0) and normal (0, 1, 0, 0) the dot product is -1, so Y
            // becomes -1 - 2*(-1)*1 = 1 and the result is (1, 1, 0, 0). The outcome is a mirror
            // image only when normal has length one; otherwise the subtracted term grows with the
            // squared length of normal.
            int dotProduct = Dot(normal);
            // Each axis uses the same scalar dotProduct, computed once above, so all four
            // components are reflected consistently; recomputing it inside the expression would
            // give the same value but repeat the work.
            return new IntVector4(
                X - (2 * dotProduct * normal.X),
                Y - (2 * dotProduct * normal.Y),
                Z - (2 * dotProduct * normal.Z),
                W - (2 * dotProduct * normal.W)
            );

        }

        /// <summary>
        /// Performs a dot product between two 4D integer vectors.
        /// </summary>
        /// <param name="v">A 4D integer vector to be product dotted with this instance.</param>
        /// <returns>The dot product of the two 4D integer vectors.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly int Dot(in IntVector4 v)
        {
            // Sums the four pairwise products, e.g. (1, 2, 3, 4)·(5, 6, 7, 8) = 5 + 12 + 21 + 32 =
            // 70. Every product and the sum are int, so very large components can exceed the int
            // range and wrap in an unchecked context.
            return X * v.X + Y * v.Y + Z * v.Z + W * v.W;
        }

        /// <summary>
        /// Returns the Manhattan distance between two 4D integer vectors.
        /// </summary>
        /// <param name="v">The second 4D integer vector.</param>
        /// <returns>Manhattan distance between two 4D integer vectors.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly int ManhattanDistanceTo(in IntVector4 v)
        {
            // Adds the Mathx.Abs of each per-axis difference, e.g. from (1, 2, 3, 4) to (4, 0, 3,
            // -1) the differences are -3, 2, 0, 5, giving 3 + 2 + 0 + 5 = 10. The subtraction
            // happens before Mathx.Abs, so it is itself plain int arithmetic.
            return Mathx.Abs(X - v.X) + Mathx.Abs(Y - v.Y) + Mathx.Abs(Z - v.Z) + Mathx.Abs(W - v.W);
        }

        /// <summary>
        /// Returns an integer vector made of the smallest value of each element of two given integer vectors.
        /// </summary>
        /// <param name="a">The first instance of integer vector to compare.</param>
        /// <param name="b">The second instance of integer vector to compare.</param>
        /// <returns>The element-wise minimum vector.</returns>
        public static IntVector4 Min(in IntVector4 a, in IntVector4 b)
        {
            // Picks each axis independently, so the result can match neither input, e.g. Min((1,
            // 5, 2, 8), (3, 0, 2, 9)) gives (1, 0, 2, 8). Paired with Max it yields the lower
            // corner of the box that bounds both points.
            return new IntVector4(
                Mathx.Min(a.X, b.X),
                Mathx.Min(a.Y, b.Y),
                Mathx.Min(a.Z, b.Z),
                Mathx.Min(a.W, b.W)
            );
        }

        /// <summary>
        /// Returns an integer vector made of the largest value of each element of two given integer vectors.
        /// </summary>
        /// <param name="a">The first instance of integer vector to compare.</param>
        /// <param name="b">The second instance of integer vector to compare.</param>
        /// <returns>The element-wise maximum vector.</returns>
        public static IntVector4 Max(in IntVector4 a, in IntVector4 b)
        {
            // Works axis by axis like Min, e.g. Max((1, 5, 2, 8), (3, 0, 2, 9)) gives (3, 5, 2,
            // 9); together with Min((1, 5, 2, 8), (3, 0, 2, 9)) it spans the smallest axis-aligned
            // box holding both points.
            return new IntVector4(
                Mathx.Max(a.X, b.X),
                Mathx.Max(a.Y, b.Y),
                Mathx.Max(a.Z, b.Z),
                Mathx.Max(a.W, b.W)
            );
        }

        /// <summary>
        /// Linearly interpolates between the two integer vectors by interpolating the value for each element.
        /// </summary>
        /// <param name="from">The first vector instance.</param>
        /// <param name="to">The second vector instance.</param>
        /// <param name="t">Value between 0.0 and 1.0 indicating the weight of the second vector.</param>
        /// <returns>The interpolated vector.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 Lerp(in IntVector4 from, in IntVector4 to, double t)
        {
            // Clamps t into the range 0.0 to 1.0, so a t of 1.5 behaves as 1.0 and returns to, and
            // a negative t returns from. A NaN t passes both comparisons unchanged, because every
            // comparison with NaN is false.
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;

            // Each axis adds the truncated share of the difference to from, and the cast to int
            // drops the fraction toward zero. From X = 0 to X = 10 with t = 0.25 gives 2.5 and so
            // 2; from X = 10 to X = 0 gives -2.5, cast to -2, so X = 8. Truncation therefore
            // always rounds toward the from value, never past it.
            return new IntVector4(
                from.X + (int)((to.X - from.X) * t),
                from.Y + (int)((to.Y - from.Y) * t),
                from.Z + (int)((to.Z - from.Z) * t),
                from.W + (int)((to.W - from.W) * t)
            );
        }

        /// <summary>
        /// Tests equality between two 4D integer vectors.
        /// </summary>
        /// <param name="v1">The first 4D integer vector.</param>
        /// <param name="v2">The second 4D integer vector.</param>
        /// <returns>True if the two vectors are equal; False otherwise.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(in IntVector4 v1, in IntVector4 v2)
        {
            // Compares fields directly with ==, giving the same answer as Equals(in IntVector4);
            // the in parameters pass both operands by reference without copying them.
            return (v1.X == v2.X && v1.Y == v2.Y && v1.Z == v2.Z && v1.W == v2.W);
        }

        /// <summary>
        /// Tests inequality between two 4D integer vectors.
        /// </summary>
        /// <param name="v1">The first 4D integer vector.</param>
        /// <param name="v2">The second 4D integer vector.</param>
        /// <returns>True if the two vectors are unequal; False otherwise.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(in IntVector4 v1, in IntVector4 v2)
        {
            // True as soon as any one of the four fields differs, which is exactly the negation of
            // operator ==, so the two operators can never both be true for the same pair.
            return (v1.X != v2.X || v1.Y != v2.Y || v1.Z != v2.Z || v1.W != v2.W);
        }

        /// <summary>
        /// Calculates the vector sum of the given two 4D integer vectors.
        /// </summary>
        /// <param name="v1">The first vector.</param>
        /// <param name="v2">The second vector.</param>
        /// <returns>The vector sum.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator +(in IntVector4 v1, in IntVector4 v2)
        {
            // Adds axis by axis, e.g. (1, 2, 3, 4) + (10, 20, 30, 40) = (11, 22, 33, 44). Sums
            // outside the int range wrap in an unchecked context instead of throwing.
            return new IntVector4(v1.X + v2.X, v1.Y + v2.Y, v1.Z + v2.Z, v1.W + v2.W);
        }

        /// <summary>
        /// Calculates the vector difference of the 4D integer vector from another.
        /// </summary>
        /// <param name="v1">The 4D integer vector.</param>
        /// <param name="v2">The 4D integer vector to be subtracted.</param>
        /// <returns>The difference vector.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator -(in IntVector4 v1, in IntVector4 v2)
        {
            // Subtracts axis by axis, e.g. (5, 5, 5, 5) - (1, 2, 3, 4) = (4, 3, 2, 1); subtracting
            // a vector from itself always gives the zero vector.
            return new IntVector4(v1.X - v2.X, v1.Y - v2.Y, v1.Z - v2.Z, v1.W - v2.W);
        }

        /// <summary>
        /// Negates the vector. This changes the sign of each component.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator -(in IntVector4 v)
        {
            // Flips the sign of each field, e.g. -(1, -2, 0, 4) = (-1, 2, 0, -4). Negating
            // int.MinValue in an unchecked context yields int.MinValue again, since its positive
            // counterpart is out of range.
            return new IntVector4(-v.X, -v.Y, -v.Z, -v.W);
        }

        /// <summary>
        /// Calculates the vector product between two 4D integer vectors.
        /// </summary>
        /// <param name="v1">The first 4D integer vector.</param>
        /// <param name="v2">The second 4D integer vector.</param>
        /// <returns>The vector product.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator *(in IntVector4 v1, in IntVector4 v2)
        {
            // Multiplies matching axes, e.g. (1, 2, 3, 4) * (2, 3, 4, 5) = (2, 6, 12, 20); this is
            // a per-component scale, not the dot product, which Dot computes as a single int.
            return new IntVector4(v1.X * v2.X, v1.Y * v2.Y, v1.Z * v2.Z, v1.W * v2.W);
        }

        /// <summary>
        /// Calculates the vector division between two 4D integer vectors.
        /// </summary>
        /// <param name="numerator">The first 4D integer vector.</param>
        /// <param name="denominator">The second 4D integer vector.</param>
        /// <returns>The vector division.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator /(in IntVector4 numerator, in IntVector4 denominator)
        {
            // Integer division per axis truncates toward zero, e.g. (7, -7, 9, 1) / (2, 2, 4, 1) =
            // (3, -3, 2, 1). A zero in any axis of denominator throws DivideByZeroException, even
            // if the matching numerator axis is zero.
            return new IntVector4(numerator.X / denominator.X, numerator.Y / denominator.Y, numerator.Z / denominator.Z, numerator.W / denominator.W);
        }

        /// <summary>
        /// Calculates the vector modulo between two 4D integer vectors.
        /// </summary>
        /// <param name="numerator">The first 4D integer vector.</param>
        /// <param name="denominator">The second 4D integer vector.</param>
        /// <returns>The vector modulo.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator %(in IntVector4 numerator, in IntVector4 denominator)
        {
            // The remainder takes the sign of the numerator, e.g. (7, -7, 9, 5) % (3, 3, 4, 5) =
            // (1, -1, 1, 0), so negative coordinates stay negative rather than wrapping into 0 to
            // n-1. A zero denominator axis throws DivideByZeroException.
            return new IntVector4(numerator.X % denominator.X, numerator.Y % denominator.Y, numerator.Z % denominator.Z, numerator.W % denominator.W);
        }

        /// <summary>
        /// Calculates the scalar product of a 4D integer vector and a scalar.
        /// </summary>
        /// <param name="v">A 4D integer vector.</param>
        /// <param name="factor">A scalar.</param>
        /// <returns>The scalar product.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator *(in IntVector4 v, int factor)
        {
            // Scales every axis by one factor, e.g. (1, -2, 3, 0) * 3 = (3, -6, 9, 0). Overflowing
            // products wrap in an unchecked context.
            return new IntVector4(v.X * factor, v.Y * factor, v.Z * factor, v.W * factor);
        }

        /// <summary>
        /// Calculates the scalar product of a scalar and a 4D integer vector.
        /// </summary>
        /// <param name="factor">A scalar</param>
        /// <param name="v">A 4D integer vector.</param>
        /// <returns>The scalar product.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator *(int factor, in IntVector4 v)
        {
            // Gives the same result as the vector-first overload, so scalar multiplication can be
            // written in either order, e.g. 3 * (1, -2, 3, 0) = (3, -6, 9, 0).
            return new IntVector4(factor * v.X, factor * v.Y, factor * v.Z, factor * v.W);
        }

        /// <summary>
        /// Calculates the scalar division between a 4D integer vector and a scalar.
        /// </summary>
        /// <param name="numerator">A 4D integer vector.</param>
        /// <param name="denominator">A scalar</param>
        /// <returns>The scalar division.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator /(in IntVector4 numerator, int denominator)
        {
            // Divides each axis by the same scalar with truncation, e.g. (9, -9, 4, 1) / 2 = (4,
            // -4, 2, 0). A denominator of zero throws DivideByZeroException for any vector,
            // including the zero vector.
            return new IntVector4(numerator.X / denominator, numerator.Y / denominator, numerator.Z / denominator, numerator.W / denominator);
        }

        /// <summary>
        /// Calculates the scalar division between a scalar and a 4D integer vector.
        /// </summary>
        /// <param name="numerator">A scalar</param>
        /// <param name="denominator">A 4D integer vector.</param>
        /// <returns>The scalar division.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator /(int numerator, in IntVector4 denominator)
        {
            // Divides the single scalar by each axis, e.g. 12 / (1, 2, 5, -4) = (12, 6, 2, -3);
            // any zero axis in denominator throws DivideByZeroException.
            return new IntVector4(numerator / denominator.X, numerator / denominator.Y, numerator / denominator.Z, numerator / denominator.W);
        }

        /// <summary>
        /// Calculates the scalar modulo between a 4D integer vector and a scalar.
        /// </summary>
        /// <param name="numerator">A 4D integer vector.</param>
        /// <param name="denominator">A scalar</param>
        /// <returns>The scalar modulo.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator %(in IntVector4 numerator, int denominator)
        {
            // Applies one modulus to every axis, e.g. (7, -7, 3, 0) % 4 = (3, -3, 3, 0); negative
            // inputs keep their sign, and a zero denominator throws DivideByZeroException.
            return new IntVector4(numerator.X % denominator, numerator.Y % denominator, numerator.Z % denominator, numerator.W % denominator);
        }

        /// <summary>
        /// Calculates the scalar modulo between a scalar and a 4D integer vector.
        /// </summary>
        /// <param name="numerator">A scalar</param>
        /// <param name="denominator">A 4D integer vector.</param>
        /// <returns>The scalar modulo.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntVector4 operator %(int numerator, in IntVector4 denominator)
        {
            // Takes the remainder of the single scalar by each axis, e.g. 10 % (3, 4, 10, -3) =
            // (1, 2, 0, 1); the sign follows the numerator, so the -3 axis still yields 1.
            return new IntVector4(numerator % denominator.X, numerator % denominator.Y, numerator % denominator.Z, numerator % denominator.W);
        }

        /// <summary>
        /// Converts a 4D integer vector to a 2D integer vector by ignoring Z and W axes.
        /// </summary>
        /// <param name="v">A 4D integer vector.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static explicit operator IntVector2(in IntVector4 v)
        {
            // Explicit because Z and W are discarded: (3, 4, 5, 6) becomes (3, 4), and converting
            // back gives (3, 4, 0, 0), not the original value.
            return new IntVector2(v.X, v.Y);
        }

        /// <summary>
        /// Converts a 2D integer vector to a 4D integer vector with Z and W axes being 0.
        /// </summary>
        /// <param name="v">A 2D integer vector.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator IntVector4(in IntVector2 v)
        {
            // Implicit because no information is lost; this lets an IntVector2 be passed wherever
            // an IntVector4 is expected, e.g. (3, 4) becomes (3, 4, 0, 0), so its Dot with any
            // vector ignores that vector's Z and W.
            return new IntVector4(v.X, v.Y, 0, 0);
        }

        /// <summary>
        /// Converts a 4D integer vector to a 3D integer vector by ignoring W axes.
        /// </summary>
        /// <param name="v">A 4D integer vector.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static explicit operator IntVector3(in IntVector4 v)
        {
            // Explicit because W is dropped: (3, 4, 5, 6) becomes (3, 4, 5), and converting back
            // yields (3, 4, 5, 0).
            return new IntVector3(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// Converts a 3D integer vector to a 4D integer vector by setting the W axes to 0.
        /// </summary>
        /// <param name="v">A 3D integer vector.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator IntVector4(in IntVector3 v)
        {
            // Implicit widening with W = 0, so an IntVector3 can be added to or compared with an
            // IntVector4 directly; (1, 2, 3) equals (1, 2, 3, 0) but not (1, 2, 3, 1).
            return new IntVector4(v.X, v.Y, v.Z, 0);
        }

        /// <summary>
        /// Converts a 4D integer vector to a 4D floating-point vector.
        /// </summary>
        /// <param name="v">A 4D integer vector.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Vector4(in IntVector4 v)
        {
            // Implicit because every field is copied into the floating-point vector without
            // rounding choices left to the caller; the axis order is kept, so X maps to X and so
            // on.
            return new Vector4(v.X, v.Y, v.Z, v.W);
        }

        /// <summary>
        /// Converts a 4D floating-point vector to a 4D integer vector.
        /// </summary>
        /// <param name="v">A 4D floating-point vector.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static explicit operator IntVector4(in Vector4 v)
        {
            // Explicit because the (int) casts drop any fraction toward zero, e.g. (2.7, -2.7,
            // 0.5, 3) becomes (2, -2, 0, 3); values outside the int range do not survive this
            // cast.
            return new IntVector4((int)v.X, (int)v.Y, (int)v.Z, (int)v.W);
        }

        /// <summary>
        /// Implicitly converts this instance to a 4-element integer-tuple with each axis corresponding with an element in the tuple.
        /// <para><b>X -> Item1<br/>
        /// Y -> Item2<br/>
        /// Z -> Item3<br/>
        /// W -> Item4</b></para>
        /// </summary>
        /// <param name="v">A 4D integer vector.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator (int, int, int, int)(in IntVector4 v)
        {
            // Lets a vector flow into tuple-typed code or positional patterns in X, Y, Z, W order,
            // e.g. (1, 2, 3, 4) becomes the tuple (1, 2, 3, 4) with Item1 = 1.
            return (v.X, v.Y, v.Z, v.W);
        }

        /// <summary>
        /// Implicitly converts a 4-element integer-tuple to a 4D integer vector with each axis corresponding with an element in the tuple.
        /// <para><b>Item1 -> X<br/>
        /// Item2 -> Y<br/>
        /// Item3 -> Z<br/>
        /// Item4 -> W</b></para>
        /// </summary>
        /// <param name="tuple">A 4-element integer-tuple.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator IntVector4(in (int, int, int, int) tuple)
        {
            // Lets tuple literals stand in for vectors, e.g. IntVector4 v = (1, 2, 3, 4); sets X =
            // 1 through W = 4. Together with the conversion above a round trip keeps every value.
            return new IntVector4(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4);
        }

        /// <summary>
        /// Given an editor factory, an editing member info, a Member Path (which can be used to look up this content on the local serialization context- check the local store space) and any flags from higher up,
        /// retrieve the editor form factor for this kind of data type.
        /// <para/>
        /// The most common, default editor form factor is one which occupies one line and is encoded inline.
        /// This is an struct type, or a type which has some type of obvious string representation connected to it.
        /// However, more complicated types may retrieve a more specialized type.
        /// </summary>
        EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            // The arguments are ignored, so this type asks for the inline editor form whatever the
            // member, path or flags are.
            return EditorFormFactor.Inline;
        }

        /// <summary>
        /// Called at certain points during the deserialization routine to handle editor gui.
        /// Each type that supports editing by an Editor implements this function, and is responsible for displaying gui, getting information from the user, making changes to the document,
        /// and returning their new value.
        /// </summary>
        object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            // X and Y Components:
            using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.WidgetPadding(0, 0), EditorHelpers.ReadOnly(flags)))
            {
                // The first row splits into two columns of 50 percent each with automatic width
                // turned off, so the X and Y editors share the row evenly regardless of their
                // content; the same EditorHelpers.ReadOnly(flags) modifier is applied to both
                // rows.
                using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.PercentileWidth(50), QuickWidgetModifiers.WidgetPadding(0, 0)))
                {
                    // The fixed width of 24 keeps the labels aligned, so the X and Y edit fields
                    // start at the same offset inside their columns.
                    gui.Label("X:", QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.Width(24));
                    // The edit field takes the field by reference and writes the user's input
                    // straight into X of this instance; that is why the method returns this at the
                    // end rather than a separately built vector.
                    gui.Int32EditField(ref X);
                }

                // Second half of the first row, laid out with the same modifiers as the X column
                // so both columns are equal width.
                using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.PercentileWidth(50), QuickWidgetModifiers.WidgetPadding(0, 0)))
                {
                    // Same label width as X, so the Y field lines up with the X field beside it.
                    gui.Label("Y:", QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.Width(24));
                    // Writes the edited value into Y of this instance, as the X field does above.
                    gui.Int32EditField(ref Y);
                }
            }

            // Z and W Components:
            using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.WidgetPadding(0, 0), EditorHelpers.ReadOnly(flags)))
            {
                // The second row repeats the first row's layout for Z and W, so the four fields
                // appear as a two-by-two grid.
                using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.PercentileWidth(50), QuickWidgetModifiers.WidgetPadding(0, 0)))
                {
                    // Same fixed label width as in the first row, so Z aligns under X.
                    gui.Label("Z:", QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.Width(24));
                    // Writes the edited value into Z in place.
                    gui.Int32EditField(ref Z);
                }

                // Right-hand column of the second row, matching the Y column above it.
                using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.PercentileWidth(50), QuickWidgetModifiers.WidgetPadding(0, 0)))
                {
                    // Aligns the W label under the Y label.
                    gui.Label("W:", QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.Width(24));
                    // Writes the edited value into W in place; returning this afterwards boxes a
                    // copy holding all four edited fields, so the caller must use the returned
                    // object to see the changes.
                    gui.Int32EditField(ref W);
                }
            }
            
            // Done:
            return this;
        }

        /// <summary>
        /// Returns a string representation of this integer vector.
        /// </summary>
        /// <returns>A string denoting the state of this instance.</returns>
        public override readonly string ToString()
        {
            // The doubled braces emit literal braces, so (1, 2, 3, 4) prints as {X=1, Y=2, Z=3,
            // W=4}; the interpolation formats each int with the current culture.
            return $"{{X={X}, Y={Y}, Z={Z}, W={W}}}";
        }

        /// <summary>
        /// Returns a string representation of this integer vector, using the same string for all elements.
        /// </summary>
        /// <param name="format">The format to use for each individual elements in this instance.</param>
        /// <returns>A string denoting the state of this instance.</returns>
        public readonly string ToString(string format)
        {
            // The same format string is applied to every field, e.g. "D3" turns (1, 2, 3, 4) into
            // {X=001, Y=002, Z=003, W=004}; an invalid format throws from the int formatting.
            return $"{{X={X.ToString(format)}, Y={Y.ToString(format)}, Z={Z.ToString(format)}, W={W.ToString(format)}}}";
        }

        /// <summary>
        /// Returns a string representation of this integer vector, using the specified format provider for all elements.
        /// </summary>
        /// <param name="provider">The format provider to use when formatting elements.</param>
        /// <returns>A string denoting the state of this instance.</returns>
        public readonly string ToString(IFormatProvider provider)
        {
            // Every field is formatted with the given provider, which controls culture-specific
            // details such as the negative sign, while the braces and the X=, Y=, Z=, W= labels
            // stay fixed.
            return $"{{X={X.ToString(provider)}, Y={Y.ToString(provider)}, Z={Z.ToString(provider)}, W={W.ToString(provider)}}}";
        }

        /// <summary>
        /// Returns a string representation of this integer vector, using the specified format string to format individual elements and the specified format provider.
        /// </summary>
        /// <param name="format">The format of individual elements.</param>
        /// <param name="provider">The format provider to use when formatting elements.</param>
        /// <returns>A string denoting the state of this instance.</returns>
        public readonly string ToString(string format, IFormatProvider provider)
        {
            // This is the IFormattable entry point, so string.Format and interpolation with a
            // format specifier reach it; for example $"{v:D2}" on (1, 2, 3, 4) produces {X=01,
            // Y=02, Z=03, W=04}.
            return $"{{X={X.ToString(format, provider)}, Y={Y.ToString(format, provider)}, Z={Z.ToString(format, provider)}, W={W.ToString(format, provider)}}}";
        }

        /// <summary>
        /// Serializes this value to the given keyvalue store.
        /// </summary>
        readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node, ProgressTracker progressTracker, MemberInfo member)
        {
            // Make a list:
            if (node is OTListNode)
            {
                // Write to the node, and give context to where this value came from.
                s.WriteToPath(node, "0", X, WriteFlags.None, null, member);
                // List nodes receive the fields at paths "0" to "3" in X, Y, Z, W order, the same
                // indices the list branch of ReadContentFrom reads, so the two must change
                // together. Any other node type falls through to the reflective write.
                s.WriteToPath(node, "1", Y, WriteFlags.None, null, member);
                s.WriteToPath(node, "2", Z, WriteFlags.None, null, member);
                // W goes last at index "3"; the member argument is passed along on every call so
                // each written value keeps the context of the member it came from.
                s.WriteToPath(node, "3", W, WriteFlags.None, null, member);
            }

            // Default:
            else s.ReflectiveWrite(node, this, null, member);
        }

        /// <summary>
        /// Serializes this value to the given binary store.
        /// </summary>
        readonly void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer, ProgressTracker progressTracker, MemberInfo member)
        {
            // Writes four 4-byte ints with no length or type header, giving a fixed 16-byte record
            // in X, Y, Z, W order; BinaryWriter stores each int in little-endian form.
            writer.Write(X);
            writer.Write(Y);
            writer.Write(Z);
            // W must stay last to match the binary ReadContentFrom, which reads the four ints back
            // in this exact order; reordering either side would swap the axes on load.
            writer.Write(W);
        }

        /// <summary>
        /// Serializes this value to the given binary store.
        /// </summary>
        readonly void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode node, ProgressTracker progressTracker, MemberInfo member)
        {
            // Obtains a writer for the node's data area, and the using block disposes it as soon
            // as the four ints are written.
            using (BinaryWriter writer = node.GetDataWriter())
            {
                // Uses the same 16-byte X, Y, Z, W layout as the plain binary writer, so the
                // ObjectBits reader can decode it with four ReadInt32 calls.
                writer.Write(X);
                writer.Write(Y);
                writer.Write(Z);
                writer.Write(W);
            }
        }

        /// <summary>
        /// Reads the values for this instance from the given keyvalue node.
        /// </summary>
        void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker progressTracker, MemberInfo member)
        {
            // Read from a group:
            if (source is OTGroupNode groupNode)
            {
                // A group node must hold children keyed "X", "Y", "Z" and "W"; each is read as an
                // int with no read flags and assigned straight into this instance.
                X = s.Read<int>(groupNode["X"], ReadFlags.None, null, member);
                Y = s.Read<int>(groupNode["Y"], ReadFlags.None, null, member);
                Z = s.Read<int>(groupNode["Z"], ReadFlags.None, null, member);
                // The fields are assigned one after another, so if a later read throws, the
                // earlier fields already hold their new values.
                W = s.Read<int>(groupNode["W"], ReadFlags.None, null, member);
            }

            // Read from a List:
            else if (source is OTListNode listNode)
            {
                // A list node is read by position 0 to 3 in X, Y, Z, W order, mirroring the
                // indices the list branch of WriteTo produces.
                X = s.Read<int>(listNode[0], ReadFlags.None, null, member);
                Y = s.Read<int>(listNode[1], ReadFlags.None, null, member);
                Z = s.Read<int>(listNode[2], ReadFlags.None, null, member);
                // Any other node type reaches the throw below, whose message names the node's path
                // and file so a bad document can be traced.
                W = s.Read<int>(listNode[3], ReadFlags.None, null, member);
            }

            // Unsupported node type:
            else throw new DeserializeException("Cannot deserialize an IntVector4 from the node at path \"" + source.PathWithFile + "\".");
        }

        /// <summary>
        /// Reads the values for this instance from the given binary reader.
        /// </summary>
        void IBaseContentDeserializable<BinarySerializer, BinaryReader>.ReadContentFrom(BinarySerializer s, BinaryReader source, ProgressTracker progressTracker, MemberInfo member)
        {
            // Reads the four ints in the same X, Y, Z, W order the binary writer used; each
            // ReadInt32 consumes 4 bytes, so the record is 16 bytes and the reader must already
            // sit at its start.
            X = source.ReadInt32();
            Y = source.ReadInt32();
            Z = source.ReadInt32();
            // If the stream ends before W, BinaryReader throws EndOfStreamException after X, Y and
            // Z have already been assigned.
            W = source.ReadInt32();
        }

        /// <summary>
        /// Reads the values for this instance from the given keyvalue node.
        /// </summary>
        void IBaseContentDeserializable<ObjectBitsSerializer, OBNode>.ReadContentFrom(ObjectBitsSerializer s, OBNode source, ProgressTracker progressTracker, MemberInfo member)
        {
            // Opens a reader over the node's data and disposes it when the block ends, so the four
            // reads must all happen inside it.
            using (BinaryReader reader = source.GetDataReader())
            {
                // Reads the 16-byte layout the ObjectBits writer produced, X first and W last.
                X = reader.ReadInt32();
                Y = reader.ReadInt32();
                Z = reader.ReadInt32();
                W = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Swizzle properties build a new vector from the named fields in the named order.
        /// Repeated-letter ones such as XX are get-only, since one field cannot take two values;
        /// for (1, 2, 3, 4), XX gives (1, 1).
        /// </summary>
        public readonly IntVector2 XX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector2(X, X);
        }

        /// <summary>
        /// Two-letter swizzles with distinct letters also have setters: the first component of
        /// value goes to the first named field and the second to the second. Setting XY on (1, 2,
        /// 3, 4) to (7, 8) gives (7, 8, 3, 4) and leaves Z and W alone.
        /// </summary>
        public IntVector2 XY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; } }

        /// <summary>
        /// Non-adjacent pairs work the same way: for (1, 2, 3, 4), XZ reads (1, 3), and setting it
        /// to (7, 8) gives (7, 2, 8, 4).
        /// </summary>
        public IntVector2 XZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; } }

        public IntVector2 XW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(X, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; W = value.Y; } }

        /// <summary>
        /// The setter receives value as its own copy, so v.YX = v.XY swaps safely: value is (1, 2)
        /// before any field changes, then Y = 1 and X = 2, turning (1, 2, 3, 4) into (2, 1, 3, 4).
        /// </summary>
        public IntVector2 YX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; } }

        /// <summary>
        /// Get-only, like the other repeated-letter swizzles; for (1, 2, 3, 4) it gives (2, 2).
        /// </summary>
        public readonly IntVector2 YY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector2(Y, Y);
        }

        /// <summary>
        /// For (1, 2, 3, 4), YZ reads (2, 3); setting it to (7, 8) writes Y = 7 and Z = 8, giving
        /// (1, 7, 8, 4).
        /// </summary>
        public IntVector2 YZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; } }

        public IntVector2 YW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(Y, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; W = value.Y; } }

        public IntVector2 ZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; } }

        public IntVector2 ZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; } }

        public readonly IntVector2 ZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector2(Z, Z);
        }

        /// <summary>
        /// Reads the last two fields, so for (1, 2, 3, 4) ZW gives (3, 4); assigning (7, 8) updates
        /// only Z and W, giving (1, 2, 7, 8).
        /// </summary>
        public IntVector2 ZW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(Z, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; W = value.Y; } }

        /// <summary>
        /// Reversed order is honored on both sides: for (1, 2, 3, 4), WX reads (4, 1), and
        /// assigning (7, 8) sets W = 7 and X = 8, giving (8, 2, 3, 7).
        /// </summary>
        public IntVector2 WX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(W, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; X = value.Y; } }

        public IntVector2 WY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(W, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Y = value.Y; } }

        public IntVector2 WZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector2(W, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Z = value.Y; } }

        /// <summary>
        /// Get-only; for (1, 2, 3, 4) it gives (4, 4).
        /// </summary>
        public readonly IntVector2 WW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector2(W, W);
        }

        /// <summary>
        /// Three-letter swizzles follow the same rule: repeated letters are get-only, e.g. XXX of
        /// (1, 2, 3, 4) is (1, 1, 1).
        /// </summary>
        public readonly IntVector3 XXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, X, X);
        }

        public readonly IntVector3 XXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, X, Y);
        }

        public readonly IntVector3 XXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, X, Z);
        }

        public readonly IntVector3 XXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, X, W);
        }

        public readonly IntVector3 XYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, Y, X);
        }

        public readonly IntVector3 XYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, Y, Y);
        }

        /// <summary>
        /// The setter copies value.X, value.Y and value.Z into X, Y and Z and leaves W unchanged,
        /// e.g. assigning (7, 8, 9) to (1, 2, 3, 4) gives (7, 8, 9, 4).
        /// </summary>
        public IntVector3 XYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(X, Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; Z = value.Z; } }

        /// <summary>
        /// Skips Z: for (1, 2, 3, 4) it reads (1, 2, 4), and assigning (7, 8, 9) gives (7, 8, 3,
        /// 9).
        /// </summary>
        public IntVector3 XYW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(X, Y, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; W = value.Z; } }

        public readonly IntVector3 XZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, Z, X);
        }

        /// <summary>
        /// Reads (1, 3, 2) from (1, 2, 3, 4); assigning the vector's own XYZ here writes X = 1, Z =
        /// 2, Y = 3, swapping Y and Z to give (1, 3, 2, 4).
        /// </summary>
        public IntVector3 XZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(X, Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; Y = value.Z; } }

        public readonly IntVector3 XZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, Z, Z);
        }

        public IntVector3 XZW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(X, Z, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; W = value.Z; } }

        public readonly IntVector3 XWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, W, X);
        }

        /// <summary>
        /// For (1, 2, 3, 4) it reads (1, 4, 2); assigning (7, 8, 9) sets X = 7, W = 8 and Y = 9,
        /// giving (7, 9, 3, 8).
        /// </summary>
        public IntVector3 XWY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(X, W, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; W = value.Y; Y = value.Z; } }

        public IntVector3 XWZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(X, W, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; W = value.Y; Z = value.Z; } }

        public readonly IntVector3 XWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(X, W, W);
        }

        public readonly IntVector3 YXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, X, X);
        }

        public readonly IntVector3 YXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, X, Y);
        }

        /// <summary>
        /// Reads (2, 1, 3); assigning (7, 8, 9) writes Y = 7, X = 8, Z = 9, so (1, 2, 3, 4) becomes
        /// (8, 7, 9, 4).
        /// </summary>
        public IntVector3 YXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Y, X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; Z = value.Z; } }

        public IntVector3 YXW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Y, X, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; W = value.Z; } }

        public readonly IntVector3 YYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, Y, X);
        }

        public readonly IntVector3 YYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, Y, Y);
        }

        public readonly IntVector3 YYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, Y, Z);
        }

        public readonly IntVector3 YYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, Y, W);
        }

        /// <summary>
        /// Reading YZX rotates the first three fields left, (1, 2, 3) to (2, 3, 1); writing the
        /// original XYZ back through it rotates them right, giving (3, 1, 2, 4).
        /// </summary>
        public IntVector3 YZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Y, Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; X = value.Z; } }

        public readonly IntVector3 YZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, Z, Y);
        }

        public readonly IntVector3 YZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, Z, Z);
        }

        public IntVector3 YZW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Y, Z, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; W = value.Z; } }

        /// <summary>
        /// For (1, 2, 3, 4) it reads (2, 4, 1); assigning (7, 8, 9) sets Y = 7, W = 8, X = 9,
        /// giving (9, 7, 3, 8).
        /// </summary>
        public IntVector3 YWX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Y, W, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; W = value.Y; X = value.Z; } }

        public readonly IntVector3 YWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, W, Y);
        }

        public IntVector3 YWZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Y, W, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; W = value.Y; Z = value.Z; } }

        public readonly IntVector3 YWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Y, W, W);
        }

        public readonly IntVector3 ZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, X, X);
        }

        /// <summary>
        /// Reads (3, 1, 2), the right rotation of the first three fields; assigning (7, 8, 9)
        /// writes Z = 7, X = 8, Y = 9, giving (8, 9, 7, 4).
        /// </summary>
        public IntVector3 ZXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Z, X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; Y = value.Z; } }

        public readonly IntVector3 ZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, X, Z);
        }

        public IntVector3 ZXW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Z, X, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; W = value.Z; } }

        /// <summary>
        /// Reverses the first three fields: (1, 2, 3, 4) reads (3, 2, 1), and writing the vector's
        /// own XYZ back through it gives (3, 2, 1, 4).
        /// </summary>
        public IntVector3 ZYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Z, Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; X = value.Z; } }

        public readonly IntVector3 ZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, Y, Y);
        }

        public readonly IntVector3 ZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, Y, Z);
        }

        public IntVector3 ZYW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Z, Y, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; W = value.Z; } }

        public readonly IntVector3 ZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, Z, X);
        }

        public readonly IntVector3 ZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, Z, Y);
        }

        public readonly IntVector3 ZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, Z, Z);
        }

        public readonly IntVector3 ZZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, Z, W);
        }

        /// <summary>
        /// For (1, 2, 3, 4) it reads (3, 4, 1); assigning (7, 8, 9) sets Z = 7, W = 8, X = 9,
        /// giving (9, 2, 7, 8).
        /// </summary>
        public IntVector3 ZWX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Z, W, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; W = value.Y; X = value.Z; } }

        public IntVector3 ZWY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(Z, W, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; W = value.Y; Y = value.Z; } }

        public readonly IntVector3 ZWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, W, Z);
        }

        public readonly IntVector3 ZWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(Z, W, W);
        }

        public readonly IntVector3 WXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, X, X);
        }

        /// <summary>
        /// Places W first: reads (4, 1, 2) from (1, 2, 3, 4); assigning (7, 8, 9) sets W = 7, X =
        /// 8, Y = 9, giving (8, 9, 3, 7).
        /// </summary>
        public IntVector3 WXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(W, X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; X = value.Y; Y = value.Z; } }

        public IntVector3 WXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(W, X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; X = value.Y; Z = value.Z; } }

        public readonly IntVector3 WXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, X, W);
        }

        public IntVector3 WYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(W, Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Y = value.Y; X = value.Z; } }

        public readonly IntVector3 WYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, Y, Y);
        }

        public IntVector3 WYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(W, Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Y = value.Y; Z = value.Z; } }

        public readonly IntVector3 WYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, Y, W);
        }

        /// <summary>
        /// Reads (4, 3, 1); assigning (7, 8, 9) writes W = 7, Z = 8, X = 9, so (1, 2, 3, 4) becomes
        /// (9, 2, 8, 7).
        /// </summary>
        public IntVector3 WZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(W, Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Z = value.Y; X = value.Z; } }

        public IntVector3 WZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector3(W, Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Z = value.Y; Y = value.Z; } }

        public readonly IntVector3 WZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, Z, Z);
        }

        public readonly IntVector3 WZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, Z, W);
        }

        public readonly IntVector3 WWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, W, X);
        }

        public readonly IntVector3 WWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, W, Y);
        }

        public readonly IntVector3 WWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, W, Z);
        }

        /// <summary>
        /// Get-only; for (1, 2, 3, 4) it gives (4, 4, 4).
        /// </summary>
        public readonly IntVector3 WWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector3(W, W, W);
        }

        /// <summary>
        /// Four-letter swizzles return a full IntVector4; repeated-letter ones such as XXXX are
        /// get-only and spread one field, e.g. (1, 2, 3, 4) gives (1, 1, 1, 1), the same as new
        /// IntVector4(X).
        /// </summary>
        public readonly IntVector4 XXXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, X, X);
        }

        public readonly IntVector4 XXXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, X, Y);
        }

        public readonly IntVector4 XXXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, X, Z);
        }

        public readonly IntVector4 XXXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, X, W);
        }

        public readonly IntVector4 XXYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, Y, X);
        }

        public readonly IntVector4 XXYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, Y, Y);
        }

        public readonly IntVector4 XXYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, Y, Z);
        }

        public readonly IntVector4 XXYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, Y, W);
        }

        public readonly IntVector4 XXZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, Z, X);
        }

        public readonly IntVector4 XXZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, Z, Y);
        }

        public readonly IntVector4 XXZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, Z, Z);
        }

        public readonly IntVector4 XXZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, Z, W);
        }

        public readonly IntVector4 XXWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, W, X);
        }

        public readonly IntVector4 XXWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, W, Y);
        }

        public readonly IntVector4 XXWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, W, Z);
        }

        public readonly IntVector4 XXWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, X, W, W);
        }

        public readonly IntVector4 XYXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, X, X);
        }

        public readonly IntVector4 XYXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, X, Y);
        }

        public readonly IntVector4 XYXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, X, Z);
        }

        public readonly IntVector4 XYXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, X, W);
        }

        public readonly IntVector4 XYYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, Y, X);
        }

        public readonly IntVector4 XYYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, Y, Y);
        }

        public readonly IntVector4 XYYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, Y, Z);
        }

        public readonly IntVector4 XYYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, Y, W);
        }

        public readonly IntVector4 XYZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, Z, X);
        }

        public readonly IntVector4 XYZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, Z, Y);
        }

        public readonly IntVector4 XYZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, Z, Z);
        }

        /// <summary>
        /// The getter returns a copy equal to this instance, and the setter overwrites all four
        /// fields from value, so it behaves like assigning the whole vector through a property.
        /// </summary>
        public IntVector4 XYZW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(X, Y, Z, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; Z = value.Z; W = value.W; } }

        public readonly IntVector4 XYWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, W, X);
        }

        public readonly IntVector4 XYWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, W, Y);
        }

        /// <summary>
        /// Swaps Z and W: (1, 2, 3, 4) reads (1, 2, 4, 3), and writing the original vector through
        /// it sets W = 3 and Z = 4, giving (1, 2, 4, 3).
        /// </summary>
        public IntVector4 XYWZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(X, Y, W, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; W = value.Z; Z = value.W; } }

        public readonly IntVector4 XYWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Y, W, W);
        }

        public readonly IntVector4 XZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, X, X);
        }

        public readonly IntVector4 XZXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, X, Y);
        }

        public readonly IntVector4 XZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, X, Z);
        }

        public readonly IntVector4 XZXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, X, W);
        }

        public readonly IntVector4 XZYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, Y, X);
        }

        public readonly IntVector4 XZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, Y, Y);
        }

        public readonly IntVector4 XZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, Y, Z);
        }

        /// <summary>
        /// Swaps Y and Z: (1, 2, 3, 4) reads (1, 3, 2, 4); assigning (5, 6, 7, 8) sets X = 5, Z =
        /// 6, Y = 7, W = 8, giving (5, 7, 6, 8).
        /// </summary>
        public IntVector4 XZYW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(X, Z, Y, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; Y = value.Z; W = value.W; } }

        public readonly IntVector4 XZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, Z, X);
        }

        public readonly IntVector4 XZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, Z, Y);
        }

        public readonly IntVector4 XZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, Z, Z);
        }

        public readonly IntVector4 XZZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, Z, W);
        }

        public readonly IntVector4 XZWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, W, X);
        }

        /// <summary>
        /// Reads (1, 3, 4, 2); assigning (5, 6, 7, 8) sets X = 5, Z = 6, W = 7, Y = 8, so the
        /// result is (5, 8, 6, 7).
        /// </summary>
        public IntVector4 XZWY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(X, Z, W, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; W = value.Z; Y = value.W; } }

        public readonly IntVector4 XZWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, W, Z);
        }

        public readonly IntVector4 XZWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, Z, W, W);
        }

        public readonly IntVector4 XWXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, X, X);
        }

        public readonly IntVector4 XWXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, X, Y);
        }

        public readonly IntVector4 XWXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, X, Z);
        }

        public readonly IntVector4 XWXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, X, W);
        }

        public readonly IntVector4 XWYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, Y, X);
        }

        public readonly IntVector4 XWYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, Y, Y);
        }

        /// <summary>
        /// Reads (1, 4, 2, 3); assigning (5, 6, 7, 8) writes X = 5, W = 6, Y = 7, Z = 8, giving (5,
        /// 7, 8, 6).
        /// </summary>
        public IntVector4 XWYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(X, W, Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; W = value.Y; Y = value.Z; Z = value.W; } }

        public readonly IntVector4 XWYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, Y, W);
        }

        public readonly IntVector4 XWZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, Z, X);
        }

        public IntVector4 XWZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(X, W, Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; W = value.Y; Z = value.Z; Y = value.W; } }

        public readonly IntVector4 XWZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, Z, Z);
        }

        public readonly IntVector4 XWZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, Z, W);
        }

        public readonly IntVector4 XWWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, W, X);
        }

        public readonly IntVector4 XWWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, W, Y);
        }

        public readonly IntVector4 XWWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, W, Z);
        }

        public readonly IntVector4 XWWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(X, W, W, W);
        }

        public readonly IntVector4 YXXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, X, X);
        }

        public readonly IntVector4 YXXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, X, Y);
        }

        public readonly IntVector4 YXXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, X, Z);
        }

        public readonly IntVector4 YXXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, X, W);
        }

        public readonly IntVector4 YXYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, Y, X);
        }

        public readonly IntVector4 YXYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, Y, Y);
        }

        public readonly IntVector4 YXYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, Y, Z);
        }

        public readonly IntVector4 YXYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, Y, W);
        }

        public readonly IntVector4 YXZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, Z, X);
        }

        public readonly IntVector4 YXZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, Z, Y);
        }

        public readonly IntVector4 YXZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, Z, Z);
        }

        /// <summary>
        /// Swaps X and Y: (1, 2, 3, 4) reads (2, 1, 3, 4); writing the original through it sets Y =
        /// 1 and X = 2, giving (2, 1, 3, 4).
        /// </summary>
        public IntVector4 YXZW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Y, X, Z, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; Z = value.Z; W = value.W; } }

        public readonly IntVector4 YXWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, W, X);
        }

        public readonly IntVector4 YXWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, W, Y);
        }

        public IntVector4 YXWZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Y, X, W, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; W = value.Z; Z = value.W; } }

        public readonly IntVector4 YXWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, X, W, W);
        }

        public readonly IntVector4 YYXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, X, X);
        }

        public readonly IntVector4 YYXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, X, Y);
        }

        public readonly IntVector4 YYXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, X, Z);
        }

        public readonly IntVector4 YYXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, X, W);
        }

        public readonly IntVector4 YYYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, Y, X);
        }

        public readonly IntVector4 YYYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, Y, Y);
        }

        public readonly IntVector4 YYYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, Y, Z);
        }

        public readonly IntVector4 YYYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, Y, W);
        }

        public readonly IntVector4 YYZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, Z, X);
        }

        public readonly IntVector4 YYZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, Z, Y);
        }

        public readonly IntVector4 YYZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, Z, Z);
        }

        public readonly IntVector4 YYZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, Z, W);
        }

        public readonly IntVector4 YYWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, W, X);
        }

        public readonly IntVector4 YYWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, W, Y);
        }

        public readonly IntVector4 YYWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, W, Z);
        }

        public readonly IntVector4 YYWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Y, W, W);
        }

        public readonly IntVector4 YZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, X, X);
        }

        public readonly IntVector4 YZXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, X, Y);
        }

        public readonly IntVector4 YZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, X, Z);
        }

        /// <summary>
        /// Reads (2, 3, 1, 4); assigning (5, 6, 7, 8) sets Y = 5, Z = 6, X = 7, W = 8, giving (7,
        /// 5, 6, 8).
        /// </summary>
        public IntVector4 YZXW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Y, Z, X, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; X = value.Z; W = value.W; } }

        public readonly IntVector4 YZYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, Y, X);
        }

        public readonly IntVector4 YZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, Y, Y);
        }

        public readonly IntVector4 YZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, Y, Z);
        }

        public readonly IntVector4 YZYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, Y, W);
        }

        public readonly IntVector4 YZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, Z, X);
        }

        public readonly IntVector4 YZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, Z, Y);
        }

        public readonly IntVector4 YZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, Z, Z);
        }

        public readonly IntVector4 YZZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, Z, W);
        }

        /// <summary>
        /// Reading rotates all four fields left, (1, 2, 3, 4) to (2, 3, 4, 1); writing the original
        /// back through it rotates right, since Y = 1, Z = 2, W = 3, X = 4 gives (4, 1, 2, 3).
        /// </summary>
        public IntVector4 YZWX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Y, Z, W, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; W = value.Z; X = value.W; } }

        public readonly IntVector4 YZWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, W, Y);
        }

        public readonly IntVector4 YZWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, W, Z);
        }

        public readonly IntVector4 YZWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, Z, W, W);
        }

        public readonly IntVector4 YWXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, X, X);
        }

        public readonly IntVector4 YWXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, X, Y);
        }

        /// <summary>
        /// Reads (2, 4, 1, 3); assigning (5, 6, 7, 8) writes Y = 5, W = 6, X = 7, Z = 8, giving (7,
        /// 5, 8, 6).
        /// </summary>
        public IntVector4 YWXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Y, W, X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; W = value.Y; X = value.Z; Z = value.W; } }

        public readonly IntVector4 YWXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, X, W);
        }

        public readonly IntVector4 YWYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, Y, X);
        }

        public readonly IntVector4 YWYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, Y, Y);
        }

        public readonly IntVector4 YWYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, Y, Z);
        }

        public readonly IntVector4 YWYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, Y, W);
        }

        public IntVector4 YWZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Y, W, Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; W = value.Y; Z = value.Z; X = value.W; } }

        public readonly IntVector4 YWZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, Z, Y);
        }

        public readonly IntVector4 YWZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, Z, Z);
        }

        public readonly IntVector4 YWZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, Z, W);
        }

        public readonly IntVector4 YWWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, W, X);
        }

        public readonly IntVector4 YWWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, W, Y);
        }

        public readonly IntVector4 YWWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, W, Z);
        }

        public readonly IntVector4 YWWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Y, W, W, W);
        }

        public readonly IntVector4 ZXXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, X, X);
        }

        public readonly IntVector4 ZXXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, X, Y);
        }

        public readonly IntVector4 ZXXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, X, Z);
        }

        public readonly IntVector4 ZXXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, X, W);
        }

        public readonly IntVector4 ZXYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, Y, X);
        }

        public readonly IntVector4 ZXYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, Y, Y);
        }

        public readonly IntVector4 ZXYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, Y, Z);
        }

        /// <summary>
        /// Reads (3, 1, 2, 4); assigning (5, 6, 7, 8) sets Z = 5, X = 6, Y = 7, W = 8, giving (6,
        /// 7, 5, 8).
        /// </summary>
        public IntVector4 ZXYW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Z, X, Y, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; Y = value.Z; W = value.W; } }

        public readonly IntVector4 ZXZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, Z, X);
        }

        public readonly IntVector4 ZXZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, Z, Y);
        }

        public readonly IntVector4 ZXZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, Z, Z);
        }

        public readonly IntVector4 ZXZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, Z, W);
        }

        public readonly IntVector4 ZXWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, W, X);
        }

        public IntVector4 ZXWY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Z, X, W, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; W = value.Z; Y = value.W; } }

        public readonly IntVector4 ZXWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, W, Z);
        }

        public readonly IntVector4 ZXWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, X, W, W);
        }

        public readonly IntVector4 ZYXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, X, X);
        }

        public readonly IntVector4 ZYXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, X, Y);
        }

        public readonly IntVector4 ZYXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, X, Z);
        }

        /// <summary>
        /// Swaps X and Z: (1, 2, 3, 4) reads (3, 2, 1, 4), and writing the original back through it
        /// gives the same (3, 2, 1, 4).
        /// </summary>
        public IntVector4 ZYXW { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Z, Y, X, W); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; X = value.Z; W = value.W; } }

        public readonly IntVector4 ZYYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, Y, X);
        }

        public readonly IntVector4 ZYYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, Y, Y);
        }

        public readonly IntVector4 ZYYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, Y, Z);
        }

        public readonly IntVector4 ZYYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, Y, W);
        }

        public readonly IntVector4 ZYZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, Z, X);
        }

        public readonly IntVector4 ZYZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, Z, Y);
        }

        public readonly IntVector4 ZYZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, Z, Z);
        }

        public readonly IntVector4 ZYZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, Z, W);
        }

        /// <summary>
        /// Reads (3, 2, 4, 1); assigning (5, 6, 7, 8) writes Z = 5, Y = 6, W = 7, X = 8, giving (8,
        /// 6, 5, 7).
        /// </summary>
        public IntVector4 ZYWX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Z, Y, W, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; W = value.Z; X = value.W; } }

        public readonly IntVector4 ZYWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, W, Y);
        }

        public readonly IntVector4 ZYWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, W, Z);
        }

        public readonly IntVector4 ZYWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Y, W, W);
        }

        public readonly IntVector4 ZZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, X, X);
        }

        public readonly IntVector4 ZZXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, X, Y);
        }

        public readonly IntVector4 ZZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, X, Z);
        }

        public readonly IntVector4 ZZXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, X, W);
        }

        public readonly IntVector4 ZZYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, Y, X);
        }

        public readonly IntVector4 ZZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, Y, Y);
        }

        public readonly IntVector4 ZZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, Y, Z);
        }

        public readonly IntVector4 ZZYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, Y, W);
        }

        public readonly IntVector4 ZZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, Z, X);
        }

        public readonly IntVector4 ZZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, Z, Y);
        }

        public readonly IntVector4 ZZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, Z, Z);
        }

        public readonly IntVector4 ZZZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, Z, W);
        }

        public readonly IntVector4 ZZWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, W, X);
        }

        public readonly IntVector4 ZZWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, W, Y);
        }

        public readonly IntVector4 ZZWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, W, Z);
        }

        public readonly IntVector4 ZZWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, Z, W, W);
        }

        public readonly IntVector4 ZWXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, X, X);
        }

        /// <summary>
        /// Swaps the two halves: (1, 2, 3, 4) reads (3, 4, 1, 2), and writing the original through
        /// it sets Z = 1, W = 2, X = 3, Y = 4, giving the same (3, 4, 1, 2).
        /// </summary>
        public IntVector4 ZWXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Z, W, X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; W = value.Y; X = value.Z; Y = value.W; } }

        public readonly IntVector4 ZWXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, X, Z);
        }

        public readonly IntVector4 ZWXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, X, W);
        }

        /// <summary>
        /// Reads (3, 4, 2, 1); assigning (5, 6, 7, 8) sets Z = 5, W = 6, Y = 7, X = 8, giving (8,
        /// 7, 5, 6).
        /// </summary>
        public IntVector4 ZWYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(Z, W, Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; W = value.Y; Y = value.Z; X = value.W; } }

        public readonly IntVector4 ZWYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, Y, Y);
        }

        public readonly IntVector4 ZWYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, Y, Z);
        }

        public readonly IntVector4 ZWYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, Y, W);
        }

        public readonly IntVector4 ZWZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, Z, X);
        }

        public readonly IntVector4 ZWZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, Z, Y);
        }

        public readonly IntVector4 ZWZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, Z, Z);
        }

        public readonly IntVector4 ZWZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, Z, W);
        }

        public readonly IntVector4 ZWWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, W, X);
        }

        public readonly IntVector4 ZWWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, W, Y);
        }

        public readonly IntVector4 ZWWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, W, Z);
        }

        public readonly IntVector4 ZWWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(Z, W, W, W);
        }

        public readonly IntVector4 WXXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, X, X);
        }

        public readonly IntVector4 WXXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, X, Y);
        }

        public readonly IntVector4 WXXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, X, Z);
        }

        public readonly IntVector4 WXXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, X, W);
        }

        public readonly IntVector4 WXYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, Y, X);
        }

        public readonly IntVector4 WXYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, Y, Y);
        }

        /// <summary>
        /// Reading rotates right, (1, 2, 3, 4) to (4, 1, 2, 3); writing the original through it
        /// sets W = 1, X = 2, Y = 3, Z = 4, rotating left to (2, 3, 4, 1).
        /// </summary>
        public IntVector4 WXYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(W, X, Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; X = value.Y; Y = value.Z; Z = value.W; } }

        public readonly IntVector4 WXYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, Y, W);
        }

        public readonly IntVector4 WXZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, Z, X);
        }

        public IntVector4 WXZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(W, X, Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; X = value.Y; Z = value.Z; Y = value.W; } }

        public readonly IntVector4 WXZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, Z, Z);
        }

        public readonly IntVector4 WXZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, Z, W);
        }

        public readonly IntVector4 WXWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, W, X);
        }

        public readonly IntVector4 WXWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, W, Y);
        }

        public readonly IntVector4 WXWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, W, Z);
        }

        public readonly IntVector4 WXWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, X, W, W);
        }

        public readonly IntVector4 WYXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, X, X);
        }

        public readonly IntVector4 WYXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, X, Y);
        }

        public IntVector4 WYXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(W, Y, X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Y = value.Y; X = value.Z; Z = value.W; } }

        public readonly IntVector4 WYXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, X, W);
        }

        public readonly IntVector4 WYYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, Y, X);
        }

        public readonly IntVector4 WYYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, Y, Y);
        }

        public readonly IntVector4 WYYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, Y, Z);
        }

        public readonly IntVector4 WYYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, Y, W);
        }

        /// <summary>
        /// Swaps X and W: (1, 2, 3, 4) reads (4, 2, 3, 1), and writing the original through it
        /// gives the same (4, 2, 3, 1).
        /// </summary>
        public IntVector4 WYZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(W, Y, Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Y = value.Y; Z = value.Z; X = value.W; } }

        public readonly IntVector4 WYZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, Z, Y);
        }

        public readonly IntVector4 WYZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, Z, Z);
        }

        public readonly IntVector4 WYZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, Z, W);
        }

        public readonly IntVector4 WYWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, W, X);
        }

        public readonly IntVector4 WYWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, W, Y);
        }

        public readonly IntVector4 WYWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, W, Z);
        }

        public readonly IntVector4 WYWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Y, W, W);
        }

        public readonly IntVector4 WZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, X, X);
        }

        /// <summary>
        /// Reads (4, 3, 1, 2); assigning (5, 6, 7, 8) writes W = 5, Z = 6, X = 7, Y = 8, giving (7,
        /// 8, 6, 5).
        /// </summary>
        public IntVector4 WZXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(W, Z, X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Z = value.Y; X = value.Z; Y = value.W; } }

        public readonly IntVector4 WZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, X, Z);
        }

        public readonly IntVector4 WZXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, X, W);
        }

        /// <summary>
        /// Reverses all four fields: (1, 2, 3, 4) reads (4, 3, 2, 1), and writing the original back
        /// through it sets W = 1, Z = 2, Y = 3, X = 4, giving (4, 3, 2, 1).
        /// </summary>
        public IntVector4 WZYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new IntVector4(W, Z, Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { W = value.X; Z = value.Y; Y = value.Z; X = value.W; } }

        public readonly IntVector4 WZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, Y, Y);
        }

        public readonly IntVector4 WZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, Y, Z);
        }

        public readonly IntVector4 WZYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, Y, W);
        }

        public readonly IntVector4 WZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, Z, X);
        }

        public readonly IntVector4 WZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, Z, Y);
        }

        public readonly IntVector4 WZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, Z, Z);
        }

        public readonly IntVector4 WZZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, Z, W);
        }

        public readonly IntVector4 WZWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, W, X);
        }

        public readonly IntVector4 WZWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, W, Y);
        }

        public readonly IntVector4 WZWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, W, Z);
        }

        public readonly IntVector4 WZWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, Z, W, W);
        }

        public readonly IntVector4 WWXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, X, X);
        }

        public readonly IntVector4 WWXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, X, Y);
        }

        public readonly IntVector4 WWXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, X, Z);
        }

        public readonly IntVector4 WWXW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, X, W);
        }

        public readonly IntVector4 WWYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, Y, X);
        }

        public readonly IntVector4 WWYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, Y, Y);
        }

        public readonly IntVector4 WWYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, Y, Z);
        }

        public readonly IntVector4 WWYW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, Y, W);
        }

        public readonly IntVector4 WWZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, Z, X);
        }

        public readonly IntVector4 WWZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, Z, Y);
        }

        public readonly IntVector4 WWZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, Z, Z);
        }

        public readonly IntVector4 WWZW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, Z, W);
        }

        public readonly IntVector4 WWWX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, W, X);
        }

        public readonly IntVector4 WWWY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, W, Y);
        }

        public readonly IntVector4 WWWZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, W, Z);
        }

        /// <summary>
        /// Last of the get-only repeated-letter swizzles; for (1, 2, 3, 4) it gives (4, 4, 4, 4),
        /// the same as new IntVector4(W).
        /// </summary>
        public readonly IntVector4 WWWW
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new IntVector4(W, W, W, W);
        }
    }
}
