/*
 * Vector3 gets its three serialized float components, a zero constant and a set of helpers here:
 * normalizing, absolute values, distances, interpolation and averaging. Magnitude and
 * MagnitudeSquared are other names for Length and LengthSquared, which Normalize and the distance
 * helpers build on.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// The fields and the remaining helpers of Vector3.
    /// </summary>
    public partial struct Vector3
    {
        public static readonly Vector3 Zero = new Vector3(0, 0, 0);

        [Serialize]
        public float X;
        [Serialize]
        public float Y;
        [Serialize]
        public float Z;

        public readonly float Magnitude => Length;

        public readonly float MagnitudeSquared => LengthSquared;

        /// <summary>
        /// This vector scaled to length 1; the zero vector stays zero.
        /// </summary>
        public readonly Vector3 Normalize()
        {
            var len = Length;
            // A zero length would make each division 0/0, giving NaN components, so the zero
            // vector is returned as it is.
            return len == 0 ? Zero : new Vector3(X / len, Y / len, Z / len);
        }

        public readonly Vector3 Abs() => new Vector3(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));

        public static Vector3 Abs(in Vector3 v) => v.Abs();

        /// <summary>
        /// This takes the square root of DistanceSquaredTo; comparing squared distances gives the
        /// same order without the root.
        /// </summary>
        public readonly float DistanceTo(in Vector3 v) => MathF.Sqrt(DistanceSquaredTo(in v));

        public readonly float DistanceSquaredTo(in Vector3 v)
        {
            var dx = X - v.X;
            var dy = Y - v.Y;
            var dz = Z - v.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// t is clamped to [0, 1].
        /// </summary>
        public static Vector3 Lerp(in Vector3 from, in Vector3 to, float t)
            => new Vector3(Mathx.Lerp(from.X, to.X, t), Mathx.Lerp(from.Y, to.Y, t), Mathx.Lerp(from.Z, to.Z, t));

        /// <summary>
        /// The points are enumerated once, summing them and counting them, and the sum is divided
        /// by the count: (0,0,0) and (2,4,6) sum to (2,4,6) and average to (1,2,3).
        /// </summary>
        public static Vector3 AverageOf(IEnumerable<Vector3> points)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));
            var sum = Zero;
            var count = 0;
            foreach (var p in points)
            {
                sum += p;
                count++;
            }
            // An empty sequence leaves count at 0, so Zero is returned instead of dividing by
            // zero.
            return count == 0 ? Zero : sum / count;
        }
    }
}
