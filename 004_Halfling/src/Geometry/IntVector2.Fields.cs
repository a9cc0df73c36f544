using System;
using System.IO;
using System.Runtime.CompilerServices;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Geometry
    {
    /// <summary>
    /// The fields and the remaining helpers of IntVector2.
    /// </summary>
    public partial struct IntVector2 : IBaseSerializable<ObjectTextSerializer, IOTNode>, IBaseSerializable<ObjectBitsSerializer, OBNode>, IBaseContentDeserializable<ObjectTextSerializer, IOTNode>, IBaseContentDeserializable<ObjectBitsSerializer, OBNode>, IBaseContentDeserializable<BinarySerializer, BinaryReader>
        {
        public static readonly IntVector2 Zero = new IntVector2( 0, 0 );

        [Serialize]
        public int X;
        [Serialize]
        public int Y;

        /// <summary>
        /// Componentwise absolute value. It is static so that, inside IntVector2, Abs of an int
        /// still reaches Mathx.Abs.
        /// </summary>
        public static IntVector2 Abs( in IntVector2 v )
            {
            return new IntVector2( Math.Abs( v.X ), Math.Abs( v.Y ) );
            }

        public static int Abs( int a )
            {
            return Mathx.Abs( a );
            }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public readonly Vector2 ToVector2()
            {
            return new Vector2( X, Y );
            }

        /// <summary>
        /// Distances are taken in float, so large coordinates do not overflow.
        /// </summary>
        public readonly float DistanceTo( in IntVector2 v )
            {
            return MathF.Sqrt( DistanceSquaredTo( in v ) );
            }

        public readonly float DistanceSquaredTo( in IntVector2 v )
            {
            float dx = X - v.X;
            float dy = Y - v.Y;
            return dx * dx + dy * dy;
            }

        /// <summary>
        /// Turns this point by quarter turns about `point`, exactly, as Rotate90 does about the origin.
        /// </summary>
        public readonly IntVector2 Rotate90Around( in IntVector2 point, int rotations )
            {
            return ( this - point ).Rotate90( rotations ) + point;
            }
        }
    }
