using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using Halfling.SourceGenerators;

namespace Halfling.Geometry
{
    /// <summary>
    /// Represents a generic 2-dimensional numeric vector.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    [GenerateSwizzles(new string[] { "X", "Y" }, "TVector2<T>", new string[] { "X", "Y" })]
    [GenerateSwizzles(new string[] { "X", "Y" }, "TVector3<T>", new string[] { "X", "Y", "Z" })]
    [GenerateSwizzles(new string[] { "X", "Y" }, "TVector4<T>", new string[] { "X", "Y", "Z", "W" })]
    public struct TVector2<T> : IObjectTextSerializable, IBaseSerializable<ObjectTextSerializer, IOTNode>, IObjectTextContentDeserializable, IBaseContentDeserializable<ObjectTextSerializer, IOTNode>, IEquatable<TVector2<T>>
    {
        /// <summary>
        /// The value of the first member of the vector.
        /// </summary>
        [Serialize(InheritMember = true)]
        [PortableHash]
        public T X;
        /// <summary>
        /// The value of the second member of the vector.
        /// </summary>
        [Serialize(InheritMember = true)]
        [PortableHash]
        public T Y;

        /// <summary>
        /// Creates an instance of <see cref="TVector2{T}"/>.
        /// </summary>
        public TVector2(T X, T Y) { this.X = X; this.Y = Y; }
        /// <summary>
        /// Creates all members of the vector with the given argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TVector2(T xy) : this(xy, xy) { }

        /// <inheritdoc/>
        readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            // The node kind the caller supplies picks the layout. A list node gets a two-item
            // positional list, and any other node gets the named fields marked with Serialize.
            if (node is OTListNode)
            {
                // X must go to index "0" and Y to index "1", because ReadContentFrom maps
                // compound[0] to X and compound[1] to Y. Swapping either side breaks the round
                // trip. The component writes get a null progress tracker rather than the one
                // passed in.
                s.WriteToPath(node, "0", X, progressTracker: null, member: member);
                s.WriteToPath(node, "1", Y, progressTracker: null, member: member);
            }
            else
                s.ReflectiveWrite(node, this, progressTracker: null, member: member);
        }
        /// <inheritdoc/>
        void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            // Accepts either layout WriteTo can produce. The group keys "X" and "Y" must keep
            // matching the field names. Any node that is neither a group nor a list is rejected
            // with the node's path in the message.
            if (source is OTGroupNode group)
            {
                // The fields are overwritten one at a time, so if reading Y throws, X already
                // holds the new value.
                X = s.Read<T>(group["X"], progressTracker: null, member: member);
                Y = s.Read<T>(group["Y"], progressTracker: null, member: member);
            }
            else if (source is OTListNode compound)
            {
                // Only the first two items are read, and any further items in the list are
                // ignored.
                X = s.Read<T>(compound[0], progressTracker: null, member: member);
                Y = s.Read<T>(compound[1], progressTracker: null, member: member);
            }
            else
                throw new DeserializeException($"Unable to deserialize a {nameof(TVector2<T>)} from ObjectText node at path \"{source.PathWithFile}\".");
        }

        #region SWIZZLING

        #region 2D SWIZZLING

        //Swizzling - Start

        /// <summary>
        /// Swizzling XX
        /// </summary>
        /// <value>
        /// A vector containing subsets of X
        /// </value>
        public readonly TVector2<T> XX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, X); } }
        /// <summary>
        /// Swizzling XY
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public TVector2<T> XY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get { return new(X, Y); } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; } }
        /// <summary>
        /// Swizzling YX
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y, X
        /// </value>
        public TVector2<T> YX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get { return new(Y, X); } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; } }
        /// <summary>
        /// Swizzling YY
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y
        /// </value>
        public readonly TVector2<T> YY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, Y); } }
        //Swizzling - End

        #endregion

        #region 3D SWIZZLING
        //Swizzling - Start
        /// <summary>
        /// Swizzling XXX
        /// </summary>
        /// <value>
        /// A vector containing subsets of X
        /// </value>
        public readonly TVector3<T> XXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, X, X); } }
        /// <summary>
        /// Swizzling XXY
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector3<T> XXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, X, Y); } }
        /// <summary>
        /// Swizzling XYX
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector3<T> XYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, Y, X); } }
        /// <summary>
        /// Swizzling XYY
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector3<T> XYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, Y, Y); } }
        /// <summary>
        /// Swizzling YXX
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y, X
        /// </value>
        public readonly TVector3<T> YXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, X, X); } }
        /// <summary>
        /// Swizzling YXY
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y, X
        /// </value>
        public readonly TVector3<T> YXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, X, Y); } }
        /// <summary>
        /// Swizzling YYX
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y
        /// </value>
        public readonly TVector3<T> YYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, Y, X); } }
        /// <summary>
        /// Swizzling YYY
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y
        /// </value>
        public readonly TVector3<T> YYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, Y, Y); } }
        //Swizzling - End
        #endregion

        #region 4D SWIZZLING
        //Swizzling - Start
        /// <summary>
        /// Swizzling XXXX
        /// </summary>
        /// <value>
        /// A vector containing subsets of X
        /// </value>
        public readonly TVector4<T> XXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, X, X, X); } }
        /// <summary>
        /// Swizzling XXXY
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector4<T> XXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, X, X, Y); } }
        /// <summary>
        /// Swizzling XXYX
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector4<T> XXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, X, Y, X); } }
        /// <summary>
        /// Swizzling XXYY
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector4<T> XXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, X, Y, Y); } }
        /// <summary>
        /// Swizzling XYXX
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector4<T> XYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, Y, X, X); } }
        /// <summary>
        /// Swizzling XYXY
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector4<T> XYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, Y, X, Y); } }
        /// <summary>
        /// Swizzling XYYX
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector4<T> XYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, Y, Y, X); } }
        /// <summary>
        /// Swizzling XYYY
        /// </summary>
        /// <value>
        /// A vector containing subsets of X, Y
        /// </value>
        public readonly TVector4<T> XYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(X, Y, Y, Y); } }
        /// <summary>
        /// Swizzling YXXX
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y, X
        /// </value>
        public readonly TVector4<T> YXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, X, X, X); } }
        /// <summary>
        /// Swizzling YXXY
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y, X
        /// </value>
        public readonly TVector4<T> YXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, X, X, Y); } }
        /// <summary>
        /// Swizzling YXYX
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y, X
        /// </value>
        public readonly TVector4<T> YXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, X, Y, X); } }
        /// <summary>
        /// Swizzling YXYY
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y, X
        /// </value>
        public readonly TVector4<T> YXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, X, Y, Y); } }
        /// <summary>
        /// Swizzling YYXX
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y
        /// </value>
        public readonly TVector4<T> YYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, Y, X, X); } }
        /// <summary>
        /// Swizzling YYXY
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y
        /// </value>
        public readonly TVector4<T> YYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, Y, X, Y); } }
        /// <summary>
        /// Swizzling YYYX
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y
        /// </value>
        public readonly TVector4<T> YYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, Y, Y, X); } }
        /// <summary>
        /// Swizzling YYYY
        /// </summary>
        /// <value>
        /// A vector containing subsets of Y
        /// </value>
        public readonly TVector4<T> YYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new(Y, Y, Y, Y); } }
        //Swizzling - End
        #endregion

        #endregion

        /// <summary>
        /// Returns a <see cref="string"/> representation of the current <see cref="TVector2{T}"/>.
        /// </summary>
        /// <returns>A <see cref="string"/> representation of the current <see cref="TVector2{T}"/>.</returns>
        public override readonly string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("TVector2");
            builder.Append(" { ");
            // PrintMembers always returns true, so a space is always written before the closing
            // brace, giving "TVector2 { X = ..., Y = ..., XXX = ... }" around the member list.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private readonly bool PrintMembers(StringBuilder builder)
        {
            builder.Append("X = ");
            // The cast selects the StringBuilder.Append(object) overload, which calls ToString on
            // the component and appends nothing when it is null.
            builder.Append((object)this.X);
            builder.Append(", Y = ");
            builder.Append((object)this.Y);
            // The two-component swizzles are left out: each is a TVector2, whose own printing
            // would print its swizzles again without end.
            builder.Append(", XXX = ");
            builder.Append(XXX.ToString());
            builder.Append(", XXY = ");
            builder.Append(XXY.ToString());
            builder.Append(", XYX = ");
            builder.Append(XYX.ToString());
            builder.Append(", XYY = ");
            builder.Append(XYY.ToString());
            builder.Append(", YXX = ");
            builder.Append(YXX.ToString());
            builder.Append(", YXY = ");
            builder.Append(YXY.ToString());
            builder.Append(", YYX = ");
            builder.Append(YYX.ToString());
            builder.Append(", YYY = ");
            builder.Append(YYY.ToString());
            builder.Append(", XXXX = ");
            builder.Append(XXXX.ToString());
            builder.Append(", XXXY = ");
            builder.Append(XXXY.ToString());
            builder.Append(", XXYX = ");
            builder.Append(XXYX.ToString());
            builder.Append(", XXYY = ");
            builder.Append(XXYY.ToString());
            builder.Append(", XYXX = ");
            builder.Append(XYXX.ToString());
            builder.Append(", XYXY = ");
            builder.Append(XYXY.ToString());
            builder.Append(", XYYX = ");
            builder.Append(XYYX.ToString());
            builder.Append(", XYYY = ");
            builder.Append(XYYY.ToString());
            builder.Append(", YXXX = ");
            builder.Append(YXXX.ToString());
            builder.Append(", YXXY = ");
            builder.Append(YXXY.ToString());
            builder.Append(", YXYX = ");
            builder.Append(YXYX.ToString());
            builder.Append(", YXYY = ");
            builder.Append(YXYY.ToString());
            builder.Append(", YYXX = ");
            builder.Append(YYXX.ToString());
            builder.Append(", YYXY = ");
            builder.Append(YYXY.ToString());
            builder.Append(", YYYX = ");
            builder.Append(YYYX.ToString());
            builder.Append(", YYYY = ");
            builder.Append(YYYY.ToString());
            return true;
        }

        #region OPERATOR !=
        /// <summary>
        /// Operator !=
        /// </summary>
        /// <param name="left">is the first var to check</param>
        /// <param name="right">is the second var to check</param>
        /// <returns>true/false</returns>

        public static bool operator !=(TVector2<T> left, TVector2<T> right) => !(left == right);
        #endregion

        #region OPERATOR ==
        /// <summary>
        /// Operator ==
        /// </summary>
        /// <param name="left">is the first var to check</param>
        /// <param name="right">is the second var to check</param>
        /// <returns>true/false</returns>

        public static bool operator ==(TVector2<T> left, TVector2<T> right) => left.Equals(right);
        #endregion

        #region For comparison (Inherited from Object class)

        public override readonly int GetHashCode()
        {
            // Combines the component hashes in order, so swapped components usually hash
            // differently, and in the default unchecked context the product wraps on overflow. For
            // example, hashes 1 and 2 give -1521134295 + 2 = -1521134293, while hashes 2 and 1
            // give 2 * -1521134295 = -3042268590, which wraps to 1252698706, then + 1 =
            // 1252698707. It uses the same comparer as Equals, so equal vectors always get equal
            // hashes.
            return EqualityComparer<T>.Default.GetHashCode(X) * -1521134295 + EqualityComparer<T>.Default.GetHashCode(Y);
        }

        // Only a boxed TVector2 with the same T can match, so a null object or a vector of another
        // element type is always unequal. Equality goes through EqualityComparer<T>.Default, so
        // for float or double components NaN equals NaN here, unlike the built-in == on those
        // types.
        public override readonly bool Equals(object obj) => obj is TVector2<T> && this.Equals((TVector2<T>)obj);


        /// <inheritdoc/>
        public readonly bool Equals(TVector2<T> other) => EqualityComparer<T>.Default.Equals(this.X, other.X) &&
                   EqualityComparer<T>.Default.Equals(this.Y, other.Y);

        #endregion For comparison (Inherited from Object class)

        /// <summary>
        /// Deconstructs the vector into the individual components.
        /// </summary>
        /// <param name="X">Receives the X value of the vector.</param>
        /// <param name="Y">Receives the Y value of the vector.</param>
        public readonly void Deconstruct(out T X, out T Y)
        {
            // The out parameters share the field names, so the fields can only be reached through
            // this.
            X = this.X;
            Y = this.Y;
        }
    }
}
