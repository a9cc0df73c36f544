using System;

namespace Halfling.Geometry
{
    /// <summary>
    /// The shared arithmetic of Segment, Ray and Line. Each is the set of points
    /// Point1 + t·(Point2 − Point1) for t in [tMin, tMax]: [0, 1] for a segment, [0, ∞) for a
    /// ray, (−∞, ∞) for a line.
    /// </summary>
    internal static class LinearMath
    {
        public static float ClosestT(in Vector2 p1, in Vector2 p2, in Vector2 point, float tMin, float tMax)
        {
            var d = p2 - p1;
            var len2 = d.LengthSquared;
            // A degenerate shape is its first point.
            if (len2 == 0) return 0;
            var t = (point - p1).Dot(in d) / len2;
            return t < tMin ? tMin : t > tMax ? tMax : t;
        }

        public static Vector2 ClosestPoint(in Vector2 p1, in Vector2 p2, in Vector2 point, float tMin, float tMax)
        {
            var t = ClosestT(in p1, in p2, in point, tMin, tMax);
            return p1 + (p2 - p1) * t;
        }

        public static float DistanceSquared(in Vector2 p1, in Vector2 p2, in Vector2 point, float tMin, float tMax)
            => ClosestPoint(in p1, in p2, in point, tMin, tMax).DistanceSquaredTo(in point);

        /// <summary>
        /// Whether the two linear shapes share a point. Each end is open or closed as its flag
        /// says; an infinite end is never reached. Collinear shapes meet when their ranges overlap.
        /// </summary>
        public static bool Intersects(in Vector2 a1, in Vector2 a2, float aMin, float aMax, bool aMinIn, bool aMaxIn,
            in Vector2 b1, in Vector2 b2, float bMin, float bMax, bool bMinIn, bool bMaxIn)
        {
            var r = a2 - a1;
            var s = b2 - b1;
            var denom = r.Cross(in s);
            var qp = b1 - a1;
            if (MathF.Abs(denom) <= 1e-12f * MathF.Max(1f, r.LengthSquared * s.LengthSquared))
            {
                // Parallel: they meet only when collinear and their ranges overlap on a's axis.
                if (MathF.Abs(qp.Cross(in r)) > GeometryHelpers.Epsilon * MathF.Max(1f, r.Length)) return false;
                var rr = r.LengthSquared;
                if (rr == 0) return DistanceSquared(in b1, in b2, in a1, bMin, bMax) <= GeometryHelpers.Epsilon * GeometryHelpers.Epsilon;
                // b's range mapped onto a's parameter.
                var t0 = qp.Dot(in r) / rr;
                var ts = s.Dot(in r) / rr;
                float lo = float.IsInfinity(bMin) ? (ts >= 0 ? float.NegativeInfinity : float.PositiveInfinity) : t0 + ts * bMin;
                float hi = float.IsInfinity(bMax) ? (ts >= 0 ? float.PositiveInfinity : float.NegativeInfinity) : t0 + ts * bMax;
                if (lo > hi) (lo, hi) = (hi, lo);
                return hi >= aMin && lo <= aMax
                    && !(hi == aMin && (!aMinIn || !(ts >= 0 ? bMaxIn : bMinIn)))
                    && !(lo == aMax && (!aMaxIn || !(ts >= 0 ? bMinIn : bMaxIn)));
            }
            var t = qp.Cross(in s) / denom;
            var u = qp.Cross(in r) / denom;
            return InRange(t, aMin, aMax, aMinIn, aMaxIn) && InRange(u, bMin, bMax, bMinIn, bMaxIn);
        }

        static bool InRange(float t, float min, float max, bool minIn, bool maxIn)
            => (minIn ? t >= min : t > min) && (maxIn ? t <= max : t < max);

        /// <summary>
        /// The crossing point of two non-parallel linear shapes, or null.
        /// </summary>
        public static Vector2? Intersection(in Vector2 a1, in Vector2 a2, float aMin, float aMax,
            in Vector2 b1, in Vector2 b2, float bMin, float bMax)
        {
            var r = a2 - a1;
            var s = b2 - b1;
            var denom = r.Cross(in s);
            if (denom == 0) return null;
            var qp = b1 - a1;
            var t = qp.Cross(in s) / denom;
            var u = qp.Cross(in r) / denom;
            if (t < aMin || t > aMax || u < bMin || u > bMax) return null;
            return a1 + r * t;
        }

        /// <summary>
        /// The distance squared between two linear shapes: 0 when they meet, otherwise the least
        /// distance from an end point of one to the other (parallel lines use any point).
        /// </summary>
        public static float DistanceSquared(in Vector2 a1, in Vector2 a2, float aMin, float aMax,
            in Vector2 b1, in Vector2 b2, float bMin, float bMax)
        {
            if (Intersects(in a1, in a2, aMin, aMax, true, true, in b1, in b2, bMin, bMax, true, true))
                return 0;
            var best = float.PositiveInfinity;
            var ra = a2 - a1;
            var rb = b2 - b1;
            if (!float.IsInfinity(aMin)) best = MathF.Min(best, DistanceSquared(in b1, in b2, a1 + ra * aMin, bMin, bMax));
            if (!float.IsInfinity(aMax)) best = MathF.Min(best, DistanceSquared(in b1, in b2, a1 + ra * aMax, bMin, bMax));
            if (!float.IsInfinity(bMin)) best = MathF.Min(best, DistanceSquared(in a1, in a2, b1 + rb * bMin, aMin, aMax));
            if (!float.IsInfinity(bMax)) best = MathF.Min(best, DistanceSquared(in a1, in a2, b1 + rb * bMax, aMin, aMax));
            // Two parallel lines have no end point.
            if (float.IsPositiveInfinity(best)) best = DistanceSquared(in b1, in b2, in a1, bMin, bMax);
            return best;
        }

        /// <summary>
        /// Clips the linear shape to an axis-aligned rectangle (Liang–Barsky). Returns false when no
        /// part lies inside; otherwise t0..t1 is the part inside.
        /// </summary>
        public static bool ClipToRect(in Vector2 p1, in Vector2 p2, float tMin, float tMax, in Rect rect, out float t0, out float t1)
        {
            t0 = tMin;
            t1 = tMax;
            var d = p2 - p1;
            if (!Clip(-d.X, p1.X - rect.Left, ref t0, ref t1)) return false;
            if (!Clip(d.X, rect.Right - p1.X, ref t0, ref t1)) return false;
            if (!Clip(-d.Y, p1.Y - rect.Top, ref t0, ref t1)) return false;
            if (!Clip(d.Y, rect.Bottom - p1.Y, ref t0, ref t1)) return false;
            return t0 <= t1;
        }

        static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            if (p == 0) return q >= 0;
            var r = q / p;
            if (p < 0)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        /// <summary>
        /// The distance squared from a linear shape to a rectangle: 0 when it enters the rectangle,
        /// otherwise the least of its end points' distances to the rectangle and the corners'
        /// distances to it.
        /// </summary>
        public static float DistanceSquaredToRect(in Vector2 p1, in Vector2 p2, float tMin, float tMax, in Rect rect)
        {
            if (ClipToRect(in p1, in p2, tMin, tMax, in rect, out _, out _)) return 0;
            var d = p2 - p1;
            var best = float.PositiveInfinity;
            if (!float.IsInfinity(tMin)) best = MathF.Min(best, rect.DistanceSquaredTo(p1 + d * tMin));
            if (!float.IsInfinity(tMax)) best = MathF.Min(best, rect.DistanceSquaredTo(p1 + d * tMax));
            best = MathF.Min(best, DistanceSquared(in p1, in p2, rect.TopLeftCorner, tMin, tMax));
            best = MathF.Min(best, DistanceSquared(in p1, in p2, rect.TopRightCorner, tMin, tMax));
            best = MathF.Min(best, DistanceSquared(in p1, in p2, rect.BottomLeftCorner, tMin, tMax));
            best = MathF.Min(best, DistanceSquared(in p1, in p2, rect.BottomRightCorner, tMin, tMax));
            return best;
        }
    }
}
