/*
 * A three-component float vector that also serves as a point shape, a sortable and hashable key, a
 * value the ObjectText, binary and ObjectBits serializers can write and read back, and an inline
 * editor widget. Arithmetic operators work per component, and the scalar overloads apply one float
 * to every component. Conversions link it to Vector2, the System.Numerics vectors and float
 * tuples. The distance searches rank candidates by squared distance and return Zero for an empty
 * sequence. Each serializer pairs a WriteTo with a ReadContentFrom, and the read must consume X, Y
 * and Z in the same order the write emits them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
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

namespace Halfling.Geometry
{
    [ReflectiveSerialization(Explicit = true)]
    public partial struct Vector3 : IShape, IComparable<Vector3>, IEquatable<Vector3>,
        IBinaryContentDeserializable, IObjectTextContentDeserializable, IObjectBitsContentDeserializable,
        IComparable, IFormattable, IBinarySerializable, IObjectTextSerializable, IObjectBitsSerializable,
        IEditable
    {
        /// <summary>
        /// Euclidean length through Mathx.Sqrt. For (2, 3, 6) the sum of squares is 4 + 9 + 36 =
        /// 49, giving 7.
        /// </summary>
        public readonly float Length
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Mathx.Sqrt(X * X + Y * Y + Z * Z);
        }

        /// <summary>
        /// The same sum without the square root, 49 for (2, 3, 6). It is cheaper for comparisons,
        /// and the root would not change the order of non-negative values.
        /// </summary>
        public readonly float LengthSquared
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => X * X + Y * Y + Z * Z;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Broadcasts one value, so new Vector3(2) is (2, 2, 2).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3(float xyz)
        {
            X = xyz;
            Y = xyz;
            Z = xyz;
        }

        /// <summary>
        /// Extends a Vector2 with a third component: (1, 2) with z = 5 gives (1, 2, 5).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3(in Vector2 xy, float z)
        {
            X = xy.X;
            Y = xy.Y;
            Z = z;
        }

        /// <summary>
        /// Puts x first and shifts the Vector2 into Y and Z: x = 5 with (1, 2) gives (5, 1, 2).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3(float x, in Vector2 yz)
        {
            X = x;
            Y = yz.X;
            Z = yz.Y;
        }

        /// <summary>
        /// Enables var (x, y, z) = v. The Vector3 swizzle setters also rely on it to split an
        /// assigned value in X, Y, Z order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly void Deconstruct(out float x, out float y, out float z)
        {
            x = X;
            y = Y;
            z = Z;
        }

        /// <summary>
        /// Only a boxed Vector3 can compare equal; null or any other type returns false rather than
        /// throwing.
        /// </summary>
        public override readonly bool Equals(object obj)
        {
            if (obj is Vector3 v)
                return Equals(v);
            return false;
        }

        /// <summary>
        /// Uses float.Equals, which treats NaN as equal to NaN, so this can return true where
        /// operator == returns false for the same two vectors.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Equals(in Vector3 v)
            => X.Equals(v.X)
            && Y.Equals(v.Y)
            && Z.Equals(v.Z);

        /// <summary>
        /// The interface form forwards to the in overload, so both paths share one comparison.
        /// </summary>
        bool IEquatable<Vector3>.Equals(Vector3 v) => Equals(v);

        /// <summary>
        /// The cast unboxes obj, so a non-Vector3 argument throws InvalidCastException and null
        /// throws NullReferenceException.
        /// </summary>
        readonly int IComparable.CompareTo(object obj) => CompareTo((Vector3)obj);

        /// <summary>
        /// Orders lexicographically: X decides, Y breaks ties on X, and Z breaks ties on both.
        /// Comparing (1, 5, 0) with (1, 2, 9) ties on X and returns a positive result from Y, so Z
        /// is never examined.
        /// </summary>
        public readonly int CompareTo(in Vector3 v)
        {
            int c = X.CompareTo(v.X);
            if (c != 0) return c;
            c = Y.CompareTo(v.Y);
            if (c != 0) return c;
            return Z.CompareTo(v.Z);
        }

        int IComparable<Vector3>.CompareTo(Vector3 v) => CompareTo(v);

        /// <summary>
        /// Mixes the three float hashes with the 17 and 23 multiply-add pattern, so reordered
        /// vectors such as (1, 2, 3) and (3, 2, 1) usually hash differently.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override readonly int GetHashCode()
        {
            int hash = 17;
            hash = hash * 23 + X.GetHashCode();
            hash = hash * 23 + Y.GetHashCode();
            hash = hash * 23 + Z.GetHashCode();
            return hash;
        }

        /// <summary>
        /// As a shape, a vector is a single point, so containment reduces to equality with another
        /// Vector3. Any other shape type throws NotSupportedException, and null throws
        /// ArgumentNullException.
        /// </summary>
        readonly bool IShapeMethods<IShape>.Contains(in IShape s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            if (s is Vector3 v)
                return Equals(v);

            throw new NotSupportedException();
        }

        /// <summary>
        /// For two points this is symmetric with Contains: a contains b exactly when b contains a.
        /// </summary>
        readonly bool IShapeMethods<IShape>.ContainedBy(in IShape s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            if (s is Vector3 v)
                return Equals(v);

            throw new NotSupportedException();
        }

        /// <summary>
        /// Two points intersect only when they are the same point.
        /// </summary>
        readonly bool IShapeMethods<IShape>.IntersectsWith(in IShape s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            if (s is Vector3 v)
                return Equals(v);

            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the shared point, boxed as IShape, when the two are equal; otherwise returns
        /// null to mean there is no intersection.
        /// </summary>
        readonly IShape IShapeMethods<IShape>.FindIntersection(in IShape s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            if (s is Vector3 v)
            {
                if (!Equals(v))
                    return null;

                return this;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts any shape but measures only against a Vector3. The pattern match unboxes the
        /// point before DistanceTo is called with the vector.
        /// </summary>
        public readonly float DistanceTo(in IShape s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            if (s is Vector3 v)
                return DistanceTo(v);

            throw new NotSupportedException();
        }

        public readonly float DistanceSquaredTo(in IShape s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            if (s is Vector3 v)
                return DistanceSquaredTo(v);

            throw new NotSupportedException();
        }

        /// <summary>
        /// The explicit interface members route to the public overloads, so both paths share the
        /// same null and type checks.
        /// </summary>
        float IShapeMethods<IShape>.DistanceTo(in IShape s) => DistanceTo(s);

        float IShapeMethods<IShape>.DistanceSquaredTo(in IShape s) => DistanceSquaredTo(s);

        /// <summary>
        /// Sums the absolute difference on each axis: (1, 2, 3) to (4, 0, 3) is 3 + 2 + 0 = 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ManhattanDistanceTo(in Vector3 v)
        {
            return Mathx.Abs(X - v.X) + Mathx.Abs(Y - v.Y) + Mathx.Abs(Z - v.Z);
        }

        /// <summary>
        /// Squared distances rank points the same way as distances but skip the square roots. On a
        /// tie the strict &lt; fails and b is returned.
        /// </summary>
        public readonly Vector3 FindClosest(in Vector3 a, in Vector3 b)
        {
            var distA = DistanceSquaredTo(a);
            var distB = DistanceSquaredTo(b);

            if (distA < distB)
                return a;
            return b;
        }

        /// <summary>
        /// Compares the winner of a and b with the winner of points. The final two-point call
        /// returns its second argument on a tie, so a point from points beats an equally close a or
        /// b.
        /// </summary>
        public readonly Vector3 FindClosest(in Vector3 a, in Vector3 b, params Vector3[] points)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            // An empty array would make the sequence search return Zero, so this goes straight to
            // the two-point comparison.
            if (points.Length == 0)
                return FindClosest(a, b);

            return FindClosest(FindClosest(a, b), FindClosest(points));
        }

        /// <summary>
        /// A linear scan that keeps the first closest point, since only a strictly smaller squared
        /// distance replaces the current best. An empty sequence returns Zero. A candidate whose
        /// squared distance is NaN or infinite never passes the test against the float.MaxValue
        /// starting value.
        /// </summary>
        public readonly Vector3 FindClosest(IEnumerable<Vector3> points)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            float minDistSquared = float.MaxValue;
            Vector3 closestPoint = Zero;

            foreach (var v in points)
            {
                float distanceSq = DistanceSquaredTo(v);

                if (distanceSq < minDistSquared)
                {
                    minDistSquared = distanceSq;
                    closestPoint = v;
                }
            }

            return closestPoint;
        }

        /// <summary>
        /// Mirrors the two-point FindClosest; on a tie it again returns b.
        /// </summary>
        public readonly Vector3 FindFarthest(in Vector3 a, in Vector3 b)
        {
            var distA = DistanceSquaredTo(a);
            var distB = DistanceSquaredTo(b);

            if (distA > distB)
                return a;
            return b;
        }

        /// <summary>
        /// The cast binds the call to the sequence overload rather than back to this params one.
        /// </summary>
        public readonly Vector3 FindFarthest(params Vector3[] points)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            return FindFarthest((IEnumerable<Vector3>)points);
        }

        /// <summary>
        /// Starts from float.MinValue, the most negative float, so the first candidate with a
        /// non-NaN distance always replaces it. Among equally far points the first wins, an empty
        /// sequence returns Zero, and NaN distances are never chosen.
        /// </summary>
        public readonly Vector3 FindFarthest(IEnumerable<Vector3> points)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            float maxDistSquared = float.MinValue;
            Vector3 farthestPoint = Zero;

            foreach (var v in points)
            {
                float distanceSq = DistanceSquaredTo(v);

                if (distanceSq > maxDistSquared)
                {
                    maxDistSquared = distanceSq;
                    farthestPoint = v;
                }
            }

            return farthestPoint;
        }

        /// <summary>
        /// Gives the signed length of this vector along v: the dot product divided by v.Length, the
        /// root rather than the squared length. For (3, 4, 0) onto (2, 0, 0), dot 6 divided by
        /// length 2 gives 3. A zero-length v gives an infinity or NaN under float division.
        /// </summary>
        public readonly float ScalarProjectOnto(in Vector3 v)
        {
            float dot = Dot(v);
            float magnitude2 = v.Length;
            return dot / magnitude2;
        }

        /// <summary>
        /// Computes this - 2(this · normal) normal. This mirrors the vector across the plane with
        /// that normal only when normal has length 1. With normal (0, 1, 0), (1, -1, 0) has dot -1
        /// and becomes (1, 1, 0).
        /// </summary>
        public readonly Vector3 Reflect(in Vector3 normal)
        {
            float dot = Dot(normal);
            return new Vector3(
                X - (2 * dot * normal.X),
                Y - (2 * dot * normal.Y),
                Z - (2 * dot * normal.Z));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float Dot(in Vector3 v) => X * v.X + Y * v.Y + Z * v.Z;

        /// <summary>
        /// (1, 0, 0) crossed with (0, 1, 0) gives (0, 0, 1). Swapping the operands negates the
        /// result.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly Vector3 Cross(in Vector3 v)
            => new Vector3(Y * v.Z - v.Y * Z, Z * v.X - v.Z * X, X * v.Y - v.X * Y);

        /// <summary>
        /// The doubled braces emit literal braces, so (1, 2, 3) prints as {X=1, Y=2, Z=3}. The
        /// floats are formatted with the current culture.
        /// </summary>
        public override readonly string ToString() => $"{{X={X}, Y={Y}, Z={Z}}}";
        /// <summary>
        /// Applies the same numeric format string to each component, still under the current
        /// culture.
        /// </summary>
        public readonly string ToString(string format) => $"{{X={X.ToString(format)}, Y={Y.ToString(format)}, Z={Z.ToString(format)}}}";

        public readonly string ToString(IFormatProvider provider)
            => $"{{X={X.ToString(provider)}, Y={Y.ToString(provider)}, Z={Z.ToString(provider)}}}";

        public readonly string ToString(string format, IFormatProvider provider) 
            => $"{{X={X.ToString(format, provider)}, Y={Y.ToString(format, provider)}, Z={Z.ToString(format, provider)}}}";

        /// <summary>
        /// A list node gets the components under the paths 0, 1 and 2, matching the index reads in
        /// ReadContentFrom. Any other node is handed to ReflectiveWrite.
        /// </summary>
        readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node,
            ProgressTracker progressTracker, MemberInfo member)
        {
            if (node is OTListNode)
            {
                s.WriteToPath(node, "0", X, WriteFlags.None, null, member);
                s.WriteToPath(node, "1", Y, WriteFlags.None, null, member);
                s.WriteToPath(node, "2", Z, WriteFlags.None, null, member);
            }
            else
            {
                s.ReflectiveWrite(node, this, null, member);
            }
        }

        /// <summary>
        /// Writes three 4-byte floats, 12 bytes in X, Y, Z order. The binary ReadContentFrom reads
        /// them back in that order, so the two must change together.
        /// </summary>
        readonly void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer,
            ProgressTracker progressTracker, MemberInfo member)
        {
            writer.Write(X);
            writer.Write(Y);
            writer.Write(Z);
        }

        /// <summary>
        /// Uses the same three-float layout as the binary form, written into the node's data
        /// writer. The using block disposes that writer once all three floats are written.
        /// </summary>
        readonly void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode node, ProgressTracker progressTracker, MemberInfo member)
        {
            using (var writer = node.GetDataWriter())
            {
                writer.Write(X);
                writer.Write(Y);
                writer.Write(Z);
            }
        }

        /// <summary>
        /// Not readonly, because it assigns the fields of the struct being filled. A group node is
        /// read by the names X, Y and Z; a list node is read by positions 0, 1 and 2, matching what
        /// WriteTo writes to a list node.
        /// </summary>
        void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source,
            ProgressTracker progressTracker, MemberInfo member)
        {
            if (source is OTGroupNode g)
            {
                X = s.Read<float>(g["X"], ReadFlags.None, null, member);
                Y = s.Read<float>(g["Y"], ReadFlags.None, null, member);
                Z = s.Read<float>(g["Z"], ReadFlags.None, null, member);
                return;
            }
            if (source is OTListNode l)
            {
                X = s.Read<float>(l[0], ReadFlags.None, null, member);
                Y = s.Read<float>(l[1], ReadFlags.None, null, member);
                Z = s.Read<float>(l[2], ReadFlags.None, null, member);
                return;
            }
            // Any other node kind fails, and the message includes the node's path and file.
            throw new DeserializeException("Cannot deserialize a Vector3 from the node at path \"" + source.PathWithFile + "\".");
        }

        /// <summary>
        /// Reads in the order WriteTo wrote. A stream that ends early makes ReadSingle throw
        /// EndOfStreamException, and any components read before that stay assigned.
        /// </summary>
        void IBaseContentDeserializable<BinarySerializer, BinaryReader>.ReadContentFrom(BinarySerializer s, BinaryReader source,
            ProgressTracker progressTracker, MemberInfo member)
        {
            X = source.ReadSingle();
            Y = source.ReadSingle();
            Z = source.ReadSingle();
        }

        /// <summary>
        /// The using block disposes the data reader after the three floats are read, in the order
        /// WriteTo wrote them.
        /// </summary>
        void IBaseContentDeserializable<ObjectBitsSerializer, OBNode>.ReadContentFrom(ObjectBitsSerializer s, OBNode source, ProgressTracker progressTracker, MemberInfo member)
        {
            using (var reader = source.GetDataReader())
            {
                X = reader.ReadSingle();
                Y = reader.ReadSingle();
                Z = reader.ReadSingle();
            }
        }

        /// <summary>
        /// Takes the minimum per component, so the result can mix inputs: Min((1, 5, 3), (4, 2, 3))
        /// is (1, 2, 3), which equals neither argument.
        /// </summary>
        public static Vector3 Min(in Vector3 a, in Vector3 b)
            => new Vector3(Mathx.Min(a.X, b.X), Mathx.Min(a.Y, b.Y), Mathx.Min(a.Z, b.Z));

        /// <summary>
        /// Takes the maximum per component; for the same inputs, Max gives (4, 5, 3).
        /// </summary>
        public static Vector3 Max(in Vector3 a, in Vector3 b)
            => new Vector3(Mathx.Max(a.X, b.X), Mathx.Max(a.Y, b.Y), Mathx.Max(a.Z, b.Z));

        /// <summary>
        /// Checks for null here before passing the array on as a sequence.
        /// </summary>
        public static Vector3 AverageOf(params Vector3[] points)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));
            return AverageOf((IEnumerable<Vector3>)points);
        }

        /// <summary>
        /// All three axes share one t, so they advance in step along Mathx.EaseIn's curve.
        /// </summary>
        public static Vector3 EaseIn(in Vector3 from, in Vector3 to, float t)
            => new Vector3(Mathx.EaseIn(from.X, to.X, t), Mathx.EaseIn(from.Y, to.Y, t), Mathx.EaseIn(from.Z, to.Z, t));

        public static Vector3 EaseOut(in Vector3 from, in Vector3 to, float t)
            => new Vector3(Mathx.EaseOut(from.X, to.X, t), Mathx.EaseOut(from.Y, to.Y, t), Mathx.EaseOut(from.Z, to.Z, t));

        public static Vector3 EaseInOut(in Vector3 from, in Vector3 to, float t)
            => new Vector3(Mathx.EaseInOut(from.X, to.X, t),
                Mathx.EaseInOut(from.Y, to.Y, t), Mathx.EaseInOut(from.Z, to.Z, t));

        /// <summary>
        /// Uses float ==, under which NaN never equals anything and 0 equals -0. Equals differs
        /// because it treats NaN as equal to itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(in Vector3 v1, in Vector3 v2)
            => v1.X == v2.X && v1.Y == v2.Y && v1.Z == v2.Z;

        /// <summary>
        /// The exact negation of ==, NaN included, since float != is true whenever either side is
        /// NaN.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(in Vector3 v1, in Vector3 v2)
            => v1.X != v2.X || v1.Y != v2.Y || v1.Z != v2.Z;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator +(in Vector3 v1, in Vector3 v2)
            => new Vector3(v1.X + v2.X, v1.Y + v2.Y, v1.Z + v2.Z);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator -(in Vector3 v1, in Vector3 v2)
            => new Vector3(v1.X - v2.X, v1.Y - v2.Y, v1.Z - v2.Z);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator -(in Vector3 v)
            => new Vector3(-v.X, -v.Y, -v.Z);

        /// <summary>
        /// A per-component product, not a dot or cross product: (1, 2, 3) * (4, 5, 6) is (4, 10,
        /// 18).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator *(in Vector3 v1, in Vector3 v2)
            => new Vector3(v1.X * v2.X, v1.Y * v2.Y, v1.Z * v2.Z);

        /// <summary>
        /// Divides per component. A zero in the denominator gives an infinity or NaN in that slot
        /// rather than an exception, as float division does.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator /(in Vector3 numerator, in Vector3 denominator)
            => new Vector3(numerator.X / denominator.X, numerator.Y / denominator.Y, numerator.Z / denominator.Z);

        /// <summary>
        /// C# float remainder keeps the sign of the numerator, so (-5, 5, 7) % (3, 3, 4) is (-2, 2,
        /// 3).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator %(in Vector3 numerator, in Vector3 denominator)
            => new Vector3(numerator.X % denominator.X, numerator.Y % denominator.Y, numerator.Z % denominator.Z);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator *(in Vector3 v, float factor)
            => new Vector3(v.X * factor, v.Y * factor, v.Z * factor);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator *(float factor, in Vector3 v)
            => new Vector3(factor * v.X, factor * v.Y, factor * v.Z);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator /(in Vector3 numerator, float denominator)
            => new Vector3(numerator.X / denominator, numerator.Y / denominator, numerator.Z / denominator);

        /// <summary>
        /// Divides the scalar by each component: 12 / (2, 3, 4) is (6, 4, 3).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator /(float numerator, in Vector3 denominator)
            => new Vector3(numerator / denominator.X, numerator / denominator.Y, numerator / denominator.Z);

        /// <summary>
        /// Applies one divisor to all three components: (5, 7, 9) % 4 is (1, 3, 1).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator %(in Vector3 numerator, float denominator)
            => new Vector3(numerator.X % denominator, numerator.Y % denominator, numerator.Z % denominator);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 operator %(float numerator, in Vector3 denominator)
            => new Vector3(numerator % denominator.X, numerator % denominator.Y, numerator % denominator.Z);

        /// <summary>
        /// Explicit because Z is dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static explicit operator Vector2(in Vector3 v) => new Vector2(v.X, v.Y);

        /// <summary>
        /// Implicit because nothing is lost; Z is set to 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Vector3(in Vector2 v) => new Vector3(v.X, v.Y, 0);

        /// <summary>
        /// W is filled with 0, so this conversion loses nothing and is implicit. The conversion
        /// back drops W and must be written explicitly.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator System.Numerics.Vector4(in Vector3 v) => new System.Numerics.Vector4(v.X, v.Y, v.Z, 0);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static explicit operator Vector3(in System.Numerics.Vector4 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// Both directions with System.Numerics.Vector3 are implicit because the three floats map
        /// one to one.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator System.Numerics.Vector3(in Vector3 v) => new System.Numerics.Vector3(v.X, v.Y, v.Z);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Vector3(in System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// Like the Vector2 conversion above, this drops Z and is therefore explicit; the reverse
        /// fills Z with 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static explicit operator System.Numerics.Vector2(in Vector3 v) => new System.Numerics.Vector2(v.X, v.Y);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Vector3(in System.Numerics.Vector2 v) => new Vector3(v.X, v.Y, 0);

        /// <summary>
        /// These tuple conversions let (1f, 2f, 3f) stand where a Vector3 is expected, and let a
        /// vector be assigned to an (x, y, z) tuple.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator (float x, float y, float z) (in Vector3 v) => (v.X, v.Y, v.Z);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Vector3(in (float x, float y, float z) tuple) => new Vector3(tuple.x, tuple.y, tuple.z);

        /// <summary>
        /// Always asks for an inline layout, whatever the member, path or flags.
        /// </summary>
        readonly EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            return EditorFormFactor.Inline;
        }

        /// <summary>
        /// Draws one row split into three regions of 33.3% width, each holding a label 24 wide
        /// docked left and a float field. The fields edit X, Y and Z by ref, which requires them to
        /// be fields and requires this method to stay non-readonly.
        /// </summary>
        object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            // The read-only modifier built from flags is attached to the outer row that encloses
            // all three fields.
            using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight,
                       QuickWidgetModifiers.WidgetPadding(0, 0),
                       EditorHelpers.ReadOnly(flags)))
            {
                using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
                           QuickWidgetModifiers.DisableAutoWidth,
                           QuickWidgetModifiers.PercentileWidth(33.3f),
                           QuickWidgetModifiers.WidgetPadding(0, 0)))
                {
                    gui.Label("X:",
                        QuickWidgetModifiers.Dock(DockMode.Left),
                        QuickWidgetModifiers.Width(24));
                    gui.SingleEditField(ref X);
                }

                using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
                           QuickWidgetModifiers.DisableAutoWidth,
                           QuickWidgetModifiers.PercentileWidth(33.3f),
                           QuickWidgetModifiers.WidgetPadding(0, 0)))
                {
                    gui.Label("Y:",
                        QuickWidgetModifiers.Dock(DockMode.Left),
                        QuickWidgetModifiers.Width(24));
                    gui.SingleEditField(ref Y);
                }

                using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
                           QuickWidgetModifiers.DisableAutoWidth,
                           QuickWidgetModifiers.PercentileWidth(33.3f),
                           QuickWidgetModifiers.WidgetPadding(0, 0)))
                {
                    gui.Label("Z:",
                        QuickWidgetModifiers.Dock(DockMode.Left),
                        QuickWidgetModifiers.Width(24));
                    gui.SingleEditField(ref Z);
                }
            }

            // Returning this boxes the struct, so the caller gets the edited vector as an object
            // copy taken at this point.
            return this;
        }
    }
}
