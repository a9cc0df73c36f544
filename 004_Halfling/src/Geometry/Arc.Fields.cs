using System;
using System.IO;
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
    /// The fields of Arc and the arc seen from a point.
    /// </summary>
    public partial struct Arc : IEquatable<Arc>, IComparable<Arc>, IBaseSerializable<ObjectTextSerializer, IOTNode>, IBaseSerializable<ObjectBitsSerializer, OBNode>, IBaseContentDeserializable<ObjectTextSerializer, IOTNode>, IBaseContentDeserializable<ObjectBitsSerializer, OBNode>
    {
        /// <summary>
        /// The direction the arc starts from.
        /// </summary>
        [Serialize]
        public Direction NearEdge;

        /// <summary>
        /// How far the arc winds from NearEdge; positive is counterclockwise.
        /// </summary>
        [Serialize]
        public Angle Width;

        /// <summary>
        /// The directions from `origin` that hit the circle: the arc between the two tangents.
        /// Null when the origin lies inside the circle, where every direction hits it.
        /// </summary>
        public static Arc? FromCircleTangents(in Vector2 origin, in Circle circle)
        {
            var d = origin.DistanceTo(in circle.Center);
            if (d <= circle.Radius) return null;
            var half = MathF.Asin(circle.Radius / d);
            var toCenter = origin.DirectionTo(in circle.Center);
            return new Arc(toCenter - half, new Angle(half * 2));
        }
    }
}
