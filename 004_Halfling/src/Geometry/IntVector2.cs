/*
 * Defines a two-component integer vector with value equality, lexicographic ordering, quarter-turn
 * rotation, dot and cross products, component-wise arithmetic, conversions to and from
 * System.Drawing types, Vector2 and tuples, and swizzles. Three serializers read and write it:
 * ObjectText as a named group or an index list, and binary and ObjectBits as two Int32 values in
 * X-then-Y order. Each writer's field order must match its reader's. The constructors, the three
 * readers and the XY and YX setters change fields, while the rest return new values.
 */
using System;
using Drawing = System.Drawing;
using System.Runtime.CompilerServices;

using Halfling.ObjectBits;
using Halfling.Serialization;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Geometry
    {
    using static Mathx;

    [ReflectiveSerialization( Explicit = true )]
    public partial struct IntVector2 : IEquatable<IntVector2>, IComparable, IComparable<IntVector2>, IFormattable, IBinarySerializable
        {
        /// <summary>
        /// Zero counts as non-negative, so a point on an axis goes to the Right or Bottom side:
        /// (0,0) is BottomRight and (-1,0) is BottomLeft.
        /// </summary>
        public readonly Quadrant Quadrant
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get
                {
                if( X < 0 )
                    {
                    if( Y < 0 )
                        return Quadrant.TopLeft;
                    return Quadrant.BottomLeft;
                    }

                if( Y < 0 )
                    return Quadrant.TopRight;

                return Quadrant.BottomRight;
                }
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public IntVector2( int x, int y )
            {
            X = x;
            Y = y;
            }

        /// <summary>
        /// Fills both components with the same value, so new IntVector2(3) equals (3,3).
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public IntVector2( int xy )
            {
            X = xy;
            Y = xy;
            }

        /// <summary>
        /// Enables deconstruction such as var (x, y) = v.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly void Deconstruct( out int x, out int y )
            {
            x = X;
            y = Y;
            }

        /// <summary>
        /// Null and any boxed value of another type compare unequal.
        /// </summary>
        public override readonly bool Equals( object obj )
            {
            if( obj is IntVector2 v )
                return Equals( in v );
            return false;
            }

        /// <summary>
        /// Passing by in avoids copying the argument; the IEquatable and object overloads both end
        /// up here.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly bool Equals( in IntVector2 v )
            {
            return X.Equals( v.X )
                && Y.Equals( v.Y );
            }

        /// <summary>
        /// Explicit implementations forward to the in overloads, so every equality path shares one
        /// comparison.
        /// </summary>
        bool IEquatable<IntVector2>.Equals( IntVector2 other )
            {
            return Equals( in other );
            }

        /// <summary>
        /// The unboxing cast throws when obj is null or holds another type.
        /// </summary>
        readonly int IComparable.CompareTo( object obj )
            {
            return CompareTo( (IntVector2) obj );
            }

        /// <summary>
        /// Orders by X first and falls back to Y only on a tie: (1,5) sorts before (2,0), and (2,0)
        /// sorts before (2,3).
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly int CompareTo( in IntVector2 v )
            {
            int hdiff = X.CompareTo( v.X );
            if( hdiff == 0 )
                return Y.CompareTo( v.Y );
            return hdiff;
            }

        int IComparable<IntVector2>.CompareTo( IntVector2 other )
            {
            return CompareTo( other );
            }

        /// <summary>
        /// Mixes X and Y with the 17/23 multiply-add, and int's hash is the value itself. So (1,2)
        /// gives (17*23+1)*23+2 = 9018, while swapped components give a different hash: (2,1)
        /// yields 9040.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public override readonly int GetHashCode()
            {
            int hash = 17;
            hash = hash * 23 + X.GetHashCode();
            hash = hash * 23 + Y.GetHashCode();
            return hash;
            }

        /// <summary>
        /// One counterclockwise quarter turn, the same map as Rotate90(1): (2,1) becomes (-1,2).
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly IntVector2 Perp()
            {
            return new IntVector2( -Y, X );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly IntVector2 Rotate90( int rotations )
            {
            // After wrapping, only 1, 2 and 3 pick a turn; any other value falls to default and
            // returns the vector unchanged.
            rotations = Mathx.Wrap( rotations, 0, 3 );
            switch( rotations )
                {
                // (x,y) maps to (-y,x), the same result as Perp.
                case 1:
                    return new IntVector2( -Y, X );
                // A half turn negates both components.
                case 2:
                    return new IntVector2( -X, -Y );
                // Three quarter turns equal one turn the other way: (2,1) becomes (1,-2).
                case 3:
                    return new IntVector2( Y, -X );
                default:
                    return this;
                }
            }

        /// <summary>
        /// Mirrors across the line with the given normal using v - 2(v·n)n with no normalization,
        /// so it gives the mirror image when normal has length 1. Example: v=(3,-2) and n=(0,1)
        /// give d=-2 and (3, -2+4) = (3,2).
        /// </summary>
        public readonly IntVector2 Reflect( in IntVector2 normal )
            {
            int d = Dot( normal );
            return new IntVector2( X - 2 * d * normal.X, Y - 2 * d * normal.Y );
            }

        /// <summary>
        /// (1,2)·(3,4) = 3+8 = 11; the result is zero when the vectors are perpendicular.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly int Dot( in IntVector2 v )
            {
            return X * v.X + Y * v.Y;
            }

        /// <summary>
        /// Z component of the 3D cross product, e.g. (1,0)×(0,1) = 1. It is positive when v lies
        /// counterclockwise from this in a y-up frame, negative when clockwise and zero when
        /// parallel.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly int Cross( in IntVector2 v )
            {
            return X * v.Y - v.X * Y;
            }

        /// <summary>
        /// Sum of the axis distances, using Abs from Mathx via the using static: (1,2) to (4,-2) is
        /// 3+4 = 7.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly int ManhattanDistanceTo( in IntVector2 v )
            {
            return Abs( X - v.X ) + Abs( Y - v.Y );
            }

        /// <summary>
        /// Doubled braces emit literal braces, so (1,2) prints as {X=1 ,Y=2}; the overloads below
        /// keep that shape and pass format and provider to each int.
        /// </summary>
        public override readonly string ToString()
            {
            return $"{{X={X} ,Y={Y}}}";
            }
        public readonly string ToString( string format )
            {
            return $"{{X={X.ToString( format )} ,Y={Y.ToString( format )}}}";
            }
        public readonly string ToString( IFormatProvider provider )
            {
            return $"{{X={X.ToString( provider )} ,Y={Y.ToString( provider )}}}";
            }
        public readonly string ToString( string format, IFormatProvider provider )
            {
            return $"{{X={X.ToString( format, provider )} ,Y={Y.ToString( format, provider )}}}";
            }


        /// <summary>
        /// A list node gets X at path "0" and Y at "1", the shape the list branch of the matching
        /// reader reads back; any other node falls back to reflective writing of the whole struct.
        /// </summary>
        readonly void IBaseSerializable<ObjectTextSerializer,IOTNode>.WriteTo( ObjectTextSerializer s, IOTNode node,
            ProgressTracker progressTracker, System.Reflection.MemberInfo member )
            {
            if( node is OTListNode )
                {
                s.WriteToPath( node, "0", X, WriteFlags.None, null, member );
                s.WriteToPath( node, "1", Y, WriteFlags.None, null, member );
                }
            else
                s.ReflectiveWrite( node, this, null, member );
            }

        /// <summary>
        /// Writes X then Y as two four-byte Int32 values, which the binary reader below reads back
        /// in the same order.
        /// </summary>
        readonly void IBaseSerializable<BinarySerializer,System.IO.BinaryWriter>.WriteTo( BinarySerializer s, System.IO.BinaryWriter writer,
            ProgressTracker progressTracker, System.Reflection.MemberInfo member )
            {
            writer.Write( X );
            writer.Write( Y );
            }
        readonly void IBaseSerializable<ObjectBitsSerializer,OBNode>.WriteTo( ObjectBitsSerializer s, OBNode node,
            ProgressTracker progressTracker, System.Reflection.MemberInfo member )
            {
            // The data writer is disposed when the block ends, after both values are written.
            using( var writer = node.GetDataWriter() )
                {
                writer.Write( X );
                writer.Write( Y );
                }
            }

        /// <summary>
        /// A group node is read by the member names X and Y and a list node by positions 0 and 1;
        /// any other node kind throws a DeserializeException naming the node's path.
        /// </summary>
        void IBaseContentDeserializable<ObjectTextSerializer,IOTNode>.ReadContentFrom( ObjectTextSerializer s, IOTNode source,
            ProgressTracker progressTracker, System.Reflection.MemberInfo member )
            {
            if( source is OTGroupNode objectTextGroup )
                {
                X = s.Read<int>( objectTextGroup[nameof( X )], ReadFlags.None, null, member );
                Y = s.Read<int>( objectTextGroup[nameof( Y )], ReadFlags.None, null, member );
                }
            else if( source is OTListNode objectTextList )
                {
                X = s.Read<int>( objectTextList[0], ReadFlags.None, null, member );
                Y = s.Read<int>( objectTextList[1], ReadFlags.None, null, member );
                }
            else
                throw new Halfling.Serialization.DeserializeException( $"Unable to deserialize an {nameof( IntVector2 )} from ObjectText node at path \"{source.PathWithFile}\"." );
            }
        /// <summary>
        /// Reads X before Y, mirroring the binary writer; changing the order on either side would
        /// exchange the components.
        /// </summary>
        void IBaseContentDeserializable<BinarySerializer,System.IO.BinaryReader>.ReadContentFrom( BinarySerializer s, System.IO.BinaryReader source,
            ProgressTracker progressTracker, System.Reflection.MemberInfo member )
            {
            X = source.ReadInt32();
            Y = source.ReadInt32();
            }
        void IBaseContentDeserializable<ObjectBitsSerializer,OBNode>.ReadContentFrom( ObjectBitsSerializer s, OBNode source,
            ProgressTracker progressTracker, System.Reflection.MemberInfo member )
            {
            // Same X-then-Y order as the ObjectBits writer; the reader is disposed after both
            // reads.
            using( var reader = source.GetDataReader() )
                {
                X = reader.ReadInt32();
                Y = reader.ReadInt32();
                }
            }

        /// <summary>
        /// Works per component, so the result can mix inputs: Min((1,5),(3,2)) is (1,2).
        /// </summary>
        public static IntVector2 Min( in IntVector2 a, in IntVector2 b )
            {
            return new IntVector2( Mathx.Min( a.X, b.X ),
                                   Mathx.Min( a.Y, b.Y ) );
            }

        /// <summary>
        /// Max((1,5),(3,2)) is (3,5), again taking each component separately.
        /// </summary>
        public static IntVector2 Max( in IntVector2 a, in IntVector2 b )
            {
            return new IntVector2( Mathx.Max( a.X, b.X ),
                                   Mathx.Max( a.Y, b.Y ) );
            }

        /// <summary>
        /// t is clamped into 0..1 first, so values outside that range give from or to rather than
        /// extrapolating.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 Lerp( in IntVector2 from, in IntVector2 to, double t )
            {
            t = Mathx.Min(
                Mathx.Max( t, 0.0 ),
                1.0 );

            // The (int) cast truncates toward zero, so fractional steps round toward from: going
            // from (0,0) to (10,-10) at t=0.25 gives 2.5 and -2.5, which become (2,-2).
            return new IntVector2(
                from.X + (int) ( ( to.X - from.X ) * t ),
                from.Y + (int) ( ( to.Y - from.Y ) * t ) );
            }

        /// <summary>
        /// Compares the fields directly, agreeing with Equals.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static bool operator ==( in IntVector2 v1, in IntVector2 v2 )
            {
            return v1.X == v2.X && v1.Y == v2.Y;
            }
        /// <summary>
        /// Kept as the exact negation of ==.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static bool operator !=( in IntVector2 v1, in IntVector2 v2 )
            {
            return v1.X != v2.X || v1.Y != v2.Y;
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator +( in IntVector2 v1, in IntVector2 v2 )
            {
            return new IntVector2( v1.X + v2.X, v1.Y + v2.Y );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator -( in IntVector2 v1, in IntVector2 v2 )
            {
            return new IntVector2( v1.X - v2.X, v1.Y - v2.Y );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator -( in IntVector2 v )
            {
            return new IntVector2( -v.X, -v.Y );
            }

        /// <summary>
        /// Component-wise product, not a dot product: (2,3)*(4,5) = (8,15).
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator *( in IntVector2 v1, in IntVector2 v2 )
            {
            return new IntVector2( v1.X * v2.X, v1.Y * v2.Y );
            }

        /// <summary>
        /// Integer division per component, truncating toward zero: (7,-7)/(2,2) = (3,-3). A zero
        /// component in the denominator throws DivideByZeroException.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator /( in IntVector2 numerator, in IntVector2 denominator )
            {
            return new IntVector2( numerator.X / denominator.X, numerator.Y / denominator.Y );
            }

        /// <summary>
        /// The remainder takes the numerator's sign: (-7,7)%(3,3) = (-1,1).
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator %( in IntVector2 numerator, in IntVector2 denominator )
            {
            return new IntVector2( numerator.X % denominator.X, numerator.Y % denominator.Y );
            }

        /// <summary>
        /// Scales both components: (2,-3)*4 = (8,-12); the next operator accepts the factor on the
        /// left.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator *( in IntVector2 v, int factor )
            {
            return new IntVector2( v.X * factor, v.Y * factor );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator *( int factor, in IntVector2 v )
            {
            return new IntVector2( factor * v.X, factor * v.Y );
            }

        /// <summary>
        /// Divides each component by the scalar: (7,9)/2 = (3,4).
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator /( in IntVector2 numerator, int denominator )
            {
            return new IntVector2( numerator.X / denominator, numerator.Y / denominator );
            }

        /// <summary>
        /// Divides the scalar by each component: 12/(3,4) = (4,3).
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator /( int numerator, in IntVector2 denominator )
            {
            return new IntVector2( numerator / denominator.X, numerator / denominator.Y );
            }

        /// <summary>
        /// (7,-7)%3 = (1,-1), the sign again following each numerator component.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator %( in IntVector2 numerator, int denominator )
            {
            return new IntVector2( numerator.X % denominator, numerator.Y % denominator );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static IntVector2 operator %( int numerator, in IntVector2 denominator )
            {
            return new IntVector2( numerator % denominator.X, numerator % denominator.Y );
            }

        /// <summary>
        /// Floats are truncated toward zero, so PointF(1.9,-1.9) becomes (1,-1); the conversion is
        /// explicit because fractions are lost.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static explicit operator IntVector2( in Drawing.PointF p )
            {
            return new IntVector2( (int) p.X, (int) p.Y );
            }

        /// <summary>
        /// Point already holds ints, so this conversion loses nothing and is implicit.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator IntVector2( in Drawing.Point p )
            {
            return new IntVector2( p.X, p.Y );
            }

        /// <summary>
        /// Width maps to X and Height to Y, truncated like PointF.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static explicit operator IntVector2( in Drawing.SizeF s )
            {
            return new IntVector2( (int) s.Width, (int) s.Height );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator IntVector2( in Drawing.Size s )
            {
            return new IntVector2( s.Width, s.Height );
            }

        /// <summary>
        /// An int converts to float exactly only up to 2^24 in magnitude, so larger components may
        /// round.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator Drawing.PointF( in IntVector2 v )
            {
            return new Drawing.PointF( v.X, v.Y );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator Drawing.Point( in IntVector2 v )
            {
            return new Drawing.Point( v.X, v.Y );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator Drawing.SizeF( in IntVector2 v )
            {
            return new Drawing.SizeF( v.X, v.Y );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator Drawing.Size( in IntVector2 v )
            {
            return new Drawing.Size( v.X, v.Y );
            }

        /// <summary>
        /// Widens to Vector2 with no cast.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator Vector2( in IntVector2 v )
            {
            return new Vector2( v.X, v.Y );
            }

        /// <summary>
        /// Each component goes through an (int) cast, so any fraction is dropped.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static explicit operator IntVector2( in Vector2 v )
            {
            return new IntVector2( (int) v.X, (int) v.Y );
            }

        /// <summary>
        /// Together with the next operator, lets a vector be assigned to or from an (int X, int Y)
        /// tuple without a cast.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator (int X, int Y)( in IntVector2 v )
            {
            return (v.X, v.Y);
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static implicit operator IntVector2( in ( int X, int Y ) tuple )
            {
            return new IntVector2( tuple.X, tuple.Y );
            }

        #region Downstream Swizzles

        /// <summary>
        /// Swizzles build new vectors from the named components in order; those that repeat a
        /// component are get-only.
        /// </summary>
        public readonly IntVector2 XX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector2( X, X ); }
            }

        /// <summary>
        /// Setting XY assigns both fields from value in one step.
        /// </summary>
        public IntVector2 XY
            { 
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            readonly get { return new IntVector2( X, Y ); } 
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            set { X = value.X; Y = value.Y; } 
            }

        /// <summary>
        /// The setter writes crosswise: YX = (5,9) sets Y=5 and X=9.
        /// </summary>
        public IntVector2 YX
            { 
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            readonly get { return new IntVector2( Y, X ); } 
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            set { Y = value.X; X = value.Y; } 
            }

        public readonly IntVector2 YY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector2( Y, Y ); }
            }

        /// <summary>
        /// Three- and four-letter swizzles widen into IntVector3 and IntVector4.
        /// </summary>
        public readonly IntVector3 XXX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector3( X, X, X ); }
            }

        public readonly IntVector3 XXY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector3( X, X, Y ); }
            }

        public readonly IntVector3 XYX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector3( X, Y, X ); }
            }

        public readonly IntVector3 XYY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector3( X, Y, Y ); }
            }

        public readonly IntVector3 YXX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector3( Y, X, X ); }
            }

        public readonly IntVector3 YXY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector3( Y, X, Y ); }
            }

        public readonly IntVector3 YYX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector3( Y, Y, X ); }
            }

        public readonly IntVector3 YYY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector3( Y, Y, Y ); }
            }

        public readonly IntVector4 XXXX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( X, X, X, X ); }
            }

        public readonly IntVector4 XXXY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( X, X, X, Y ); }
            }

        public readonly IntVector4 XXYX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( X, X, Y, X ); }
            }

        public readonly IntVector4 XXYY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( X, X, Y, Y ); }
            }

        public readonly IntVector4 XYXX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( X, Y, X, X ); }
            }

        public readonly IntVector4 XYXY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( X, Y, X, Y ); }
            }

        public readonly IntVector4 XYYX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( X, Y, Y, X ); }
            }

        public readonly IntVector4 XYYY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( X, Y, Y, Y ); }
            }

        public readonly IntVector4 YXXX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( Y, X, X, X ); }
            }

        public readonly IntVector4 YXXY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( Y, X, X, Y ); }
            }

        public readonly IntVector4 YXYX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( Y, X, Y, X ); }
            }

        public readonly IntVector4 YXYY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( Y, X, Y, Y ); }
            }

        public readonly IntVector4 YYXX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( Y, Y, X, X ); }
            }

        public readonly IntVector4 YYXY
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( Y, Y, X, Y ); }
            }

        public readonly IntVector4 YYYX
            {
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( Y, Y, Y, X ); }
            }

        public readonly IntVector4 YYYY
            {
            // Copies Y into all four components.
            [MethodImpl( MethodImplOptions.AggressiveInlining )]
            get { return new IntVector4( Y, Y, Y, Y ); }
            }
        #endregion
        }
    }
