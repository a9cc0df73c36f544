/*
 * Represents a half-line by two points, Point1 where it starts and Point2 which sets its
 * direction, and answers containment, intersection, distance and side questions against the other
 * shapes. Queries against segments, rays and lines go to LinearMath, which is given this ray's
 * parameter range [TMin, TMax] and the other shape's own range constants. Circle,
 * rotated-rectangle and sector tests are handed to those shapes with this ray as the argument.
 * Each ContainedBy is answered by asking the other shape's Contains. FindIntersection against
 * circles, rotated rectangles and sectors throws NotSupportedException.
 */
using System;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// A half-line that starts at Point1 and runs through Point2 without end.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct Ray : I2DShape, IEquatable<Ray>, IComparable<Ray>, IComparable, IFormattable
    {
        /// <summary>
        /// The ray's range for t in LinearMath's form Point1 + t·(Point2 − Point1). t = 0 is
        /// Point1, and there is no upper limit, so the ray has a single end point.
        /// </summary>
        internal const float TMin = 0f;
        internal const float TMax = float.PositiveInfinity;

        /// <summary>
        /// Point1 is the start. Point2 only fixes the direction, and its distance from Point1 is
        /// the unit of t, so t = 1 falls on Point2.
        /// </summary>
        [Serialize]
        public Vector2 Point1;
        [Serialize]
        public Vector2 Point2;

        /// <summary>
        /// Copies both points as given. Nothing checks that they differ, so a ray with no direction
        /// (see IsValid) can be built.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Ray(in Vector2 point1, in Vector2 point2)
        {
            Point1 = point1;
            Point2 = point2;
        }

        /// <summary>
        /// The ray from <paramref name="point"/> toward <paramref name="direction"/>.
        /// </summary>
        public Ray(in Vector2 point, Direction direction)
        {
            Point1 = point;
            // Point2 is Point1 plus the vector Vector2.FromAngle gives for the direction, so that
            // vector's length becomes the unit of t.
            Point2 = point + Vector2.FromAngle(direction);
        }

        public Ray(float x1, float y1, float x2, float y2)
        {
            Point1 = new Vector2(x1, y1);
            Point2 = new Vector2(x2, y2);
        }

        /// <summary>
        /// False when both points are the same, which leaves no direction.
        /// </summary>
        public readonly bool IsValid => Point1 != Point2;

        /// <summary>
        /// The direction from Point1 toward Point2.
        /// </summary>
        public readonly Direction Direction => Point1.DirectionTo(in Point2);

        /// <summary>
        /// The point of this ray nearest to `point`.
        /// </summary>
        public readonly Vector2 FindClosestPoint(in Vector2 point)
            => LinearMath.ClosestPoint(in Point1, in Point2, in point, TMin, TMax);

        #region Contains

        /// <summary>
        /// The general IShape overloads of Contains, ContainedBy, IntersectsWith and the distances
        /// hand both shapes to GeometryHelpers instead of testing here.
        /// </summary>
        public readonly bool Contains(in IShape s) => GeometryHelpers.Contains(this, s);

        /// <summary>
        /// Whether the point lies on the ray, within a small tolerance.
        /// </summary>
        public readonly bool Contains(in Vector2 point)
            => DistanceSquaredTo(in point) <= GeometryHelpers.Epsilon * GeometryHelpers.Epsilon;

        /// <summary>
        /// A ray is convex, so holding both ends of a segment means holding every point between
        /// them. Each end is tested with the same Epsilon tolerance.
        /// </summary>
        public readonly bool Contains(in Segment segment)
            => Contains(in segment.Point1) && Contains(in segment.Point2);

        /// <summary>
        /// A ray holds another ray that starts on it and points the same way.
        /// </summary>
        public readonly bool Contains(in Ray ray)
            => Contains(in ray.Point1) && (ray.Point2 - ray.Point1).Dot(Point2 - Point1) > 0
                && Contains(ray.Point1 + (ray.Point2 - ray.Point1).Normalize());
        /// <summary>
        /// A line runs without end in both directions, so no ray can hold it.
        /// </summary>
        public readonly bool Contains(in Line line) => false;

        /// <summary>
        /// A ray has no area, so it holds an area shape only when that shape has shrunk
        /// to a single point on it.
        /// </summary>
        public readonly bool Contains(in Circle circle) => circle.Radius <= 0 && Contains(in circle.Center);
        /// <summary>
        /// A rectangle with no positive width or height is held when its location lies on the ray.
        /// </summary>
        public readonly bool Contains(in Rect rect) => rect.Width <= 0 && rect.Height <= 0 && Contains(rect.Location);
        /// <summary>
        /// Goes through the rotated rectangle's Rect, so the same zero-size rule applies.
        /// </summary>
        public readonly bool Contains(in RotRect rr) => Contains(in rr.Rect);
        public readonly bool Contains(in Sector sector) => sector.Circle.Radius <= 0 && Contains(in sector.Circle.Center);

        readonly bool IShapeMethods<IShape>.ContainedBy(in IShape s) => GeometryHelpers.ContainedBy(this, s);
        /// <summary>
        /// Each typed ContainedBy asks the other shape whether it contains this ray, so the
        /// containment rules live in that shape's Contains.
        /// </summary>
        readonly bool IShapeMethods<Circle>.ContainedBy(in Circle s) => s.Contains(in this);
        readonly bool IShapeMethods<Line>.ContainedBy(in Line s) => s.Contains(in this);
        readonly bool IShapeMethods<Ray>.ContainedBy(in Ray s) => s.Contains(in this);
        readonly bool IShapeMethods<Rect>.ContainedBy(in Rect s) => s.Contains(in this);
        readonly bool IShapeMethods<RotRect>.ContainedBy(in RotRect s) => s.Contains(in this);
        /// <summary>
        /// A sector is bounded, so it never holds an endless shape.
        /// </summary>
        readonly bool IShapeMethods<Sector>.ContainedBy(in Sector s) => false;
        readonly bool IShapeMethods<Segment>.ContainedBy(in Segment s) => s.Contains(in this);
        /// <summary>
        /// A point holds a ray only when both of the ray's points sit on it, which leaves the ray
        /// with no direction.
        /// </summary>
        readonly bool IShapeMethods<Vector2>.ContainedBy(in Vector2 s) => Point1 == s && Point2 == s;

        #endregion

        #region IntersectsWith

        public readonly bool IntersectsWith(in IShape s) => GeometryHelpers.IntersectsWith(this, s);

        /// <summary>
        /// A point meets the ray exactly when the ray contains it, with the same Epsilon tolerance.
        /// </summary>
        public readonly bool IntersectsWith(in Vector2 point) => Contains(in point);

        /// <summary>
        /// All ends are passed as closed. A segment that only touches the ray's start therefore
        /// still counts as meeting it.
        /// </summary>
        public readonly bool IntersectsWith(in Segment other)
            => LinearMath.Intersects(in Point1, in Point2, TMin, TMax, true, true,
                in other.Point1, in other.Point2, Segment.TMin, Segment.TMax, true, true);

        /// <summary>
        /// Closed starts make two collinear rays that leave the same point in opposite directions
        /// meet. For (0, 0)→(1, 0) against (0, 0)→(−1, 0), the other ray maps to t in (−∞, 0], and
        /// its top end at 0 is kept because both flags are true.
        /// </summary>
        public readonly bool IntersectsWith(in Ray other)
            => LinearMath.Intersects(in Point1, in Point2, TMin, TMax, true, true,
                in other.Point1, in other.Point2, Ray.TMin, Ray.TMax, true, true);

        public readonly bool IntersectsWith(in Line other)
            => LinearMath.Intersects(in Point1, in Point2, TMin, TMax, true, true,
                in other.Point1, in other.Point2, Line.TMin, Line.TMax, true, true);

        /// <summary>
        /// Intersection with the ray's start and the segment's two ends counted as inside or not.
        /// </summary>
        public readonly bool IntersectsWith(in Segment segment, bool startInclusive,
            bool segmentStartInclusive, bool segmentEndInclusive)
            => LinearMath.Intersects(in Point1, in Point2, TMin, TMax, startInclusive, true,
                in segment.Point1, in segment.Point2, Segment.TMin, Segment.TMax, segmentStartInclusive, segmentEndInclusive);

        /// <summary>
        /// Curved and rotated shapes own the test against a ray, so these forward to the other
        /// shape's IntersectsWith with this ray.
        /// </summary>
        public readonly bool IntersectsWith(in Circle circle) => circle.IntersectsWith(in this);
        public readonly bool IntersectsWith(in Rect rect) => rect.IntersectsWith(in this);
        public readonly bool IntersectsWith(in RotRect rr) => rr.IntersectsWith(in this);
        public readonly bool IntersectsWith(in Sector sector) => sector.IntersectsWith(in this);

        #endregion

        #region FindIntersection

        readonly IShape? IShapeMethods<IShape>.FindIntersection(in IShape s) => GeometryHelpers.FindIntersection(this, s);
        /// <summary>
        /// Returns the point itself when it lies on the ray within Epsilon, else null.
        /// </summary>
        readonly IShape? IShapeMethods<Vector2>.FindIntersection(in Vector2 point) => Contains(in point) ? point : null;

        /// <summary>
        /// The crossing point, or null when they miss or run parallel.
        /// </summary>
        public readonly Vector2? FindIntersection(in Segment other)
            => LinearMath.Intersection(in Point1, in Point2, TMin, TMax, in other.Point1, in other.Point2, Segment.TMin, Segment.TMax);
        /// <summary>
        /// The explicit IShape forms box the nullable result, so a miss still comes back as null.
        /// </summary>
        readonly IShape? IShapeMethods<Segment>.FindIntersection(in Segment other) => FindIntersection(in other);

        /// <summary>
        /// The crossing point, or null when they miss or run parallel.
        /// </summary>
        public readonly Vector2? FindIntersection(in Ray other)
            => LinearMath.Intersection(in Point1, in Point2, TMin, TMax, in other.Point1, in other.Point2, Ray.TMin, Ray.TMax);
        readonly IShape? IShapeMethods<Ray>.FindIntersection(in Ray other) => FindIntersection(in other);

        /// <summary>
        /// The crossing point, or null when they miss or run parallel.
        /// </summary>
        public readonly Vector2? FindIntersection(in Line other)
            => LinearMath.Intersection(in Point1, in Point2, TMin, TMax, in other.Point1, in other.Point2, Line.TMin, Line.TMax);
        readonly IShape? IShapeMethods<Line>.FindIntersection(in Line other) => FindIntersection(in other);

        /// <summary>
        /// The part of this ray inside the rectangle, as a segment, or null.
        /// </summary>
        public readonly Segment? FindIntersection(in Rect rect)
        {
            // ClipToRect narrows [0, ∞) to the span of t inside the rectangle. For example, the
            // ray (0, 5)→(1, 5) against Rect(2, 0, 4, 10) gives t0 = 2 and t1 = 6.
            if (!LinearMath.ClipToRect(in Point1, in Point2, TMin, TMax, in rect, out var t0, out var t1))
                return null;
            var d = Point2 - Point1;
            // Both ends are mapped back with the same d, so the segment runs from entry to exit in
            // the ray's direction. In the example this is (2, 5)–(6, 5).
            return new Segment(Point1 + d * t0, Point1 + d * t1);
        }
        readonly IShape? IShapeMethods<Rect>.FindIntersection(in Rect rect) => FindIntersection(in rect);
        /// <summary>
        /// No shape is built for these pairs. They throw NotSupportedException instead of returning
        /// a shape or null.
        /// </summary>
        readonly IShape? IShapeMethods<Circle>.FindIntersection(in Circle s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<RotRect>.FindIntersection(in RotRect s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Sector>.FindIntersection(in Sector s) => throw new NotSupportedException();

        #endregion

        #region Distances

        public readonly float DistanceTo(in IShape s) => GeometryHelpers.DistanceTo(this, s);
        public readonly float DistanceSquaredTo(in IShape s) => GeometryHelpers.DistanceSquaredTo(this, s);

        /// <summary>
        /// Each DistanceTo is the square root of its squared form. The squared forms skip the root
        /// for callers that only compare distances.
        /// </summary>
        public readonly float DistanceTo(in Vector2 point) => MathF.Sqrt(DistanceSquaredTo(in point));
        /// <summary>
        /// LinearMath clamps the projection to t ≥ 0, so a point behind the start is measured to
        /// Point1. For the ray (0, 0)→(1, 0), the point (−3, 4) projects to t = −3, clamps to 0,
        /// and gives 25.
        /// </summary>
        public readonly float DistanceSquaredTo(in Vector2 point)
            => LinearMath.DistanceSquared(in Point1, in Point2, in point, TMin, TMax);

        public readonly float DistanceTo(in Segment other) => MathF.Sqrt(DistanceSquaredTo(in other));
        /// <summary>
        /// Zero when the two meet. Otherwise it is the least distance from this ray's start, or
        /// from a segment end, to the other shape; the ray's infinite end is skipped.
        /// </summary>
        public readonly float DistanceSquaredTo(in Segment other)
            => LinearMath.DistanceSquared(in Point1, in Point2, TMin, TMax, in other.Point1, in other.Point2, Segment.TMin, Segment.TMax);

        public readonly float DistanceTo(in Ray other) => MathF.Sqrt(DistanceSquaredTo(in other));
        public readonly float DistanceSquaredTo(in Ray other)
            => LinearMath.DistanceSquared(in Point1, in Point2, TMin, TMax, in other.Point1, in other.Point2, Ray.TMin, Ray.TMax);

        public readonly float DistanceTo(in Line other) => MathF.Sqrt(DistanceSquaredTo(in other));
        /// <summary>
        /// A line has no end points. So unless they meet, only this ray's start is measured against
        /// the line.
        /// </summary>
        public readonly float DistanceSquaredTo(in Line other)
            => LinearMath.DistanceSquared(in Point1, in Point2, TMin, TMax, in other.Point1, in other.Point2, Line.TMin, Line.TMax);

        public readonly float DistanceTo(in Rect rect) => MathF.Sqrt(DistanceSquaredTo(in rect));
        /// <summary>
        /// Zero once any part of the ray enters the rectangle. Otherwise it is the least of the
        /// start's distance to the rectangle and each corner's distance to the ray.
        /// </summary>
        public readonly float DistanceSquaredTo(in Rect rect)
            => LinearMath.DistanceSquaredToRect(in Point1, in Point2, TMin, TMax, in rect);
        public readonly float DistanceTo(in Circle circle) => circle.DistanceTo(in this);
        public readonly float DistanceSquaredTo(in Circle circle) => circle.DistanceSquaredTo(in this);
        public readonly float DistanceTo(in RotRect rr) => rr.DistanceTo(in this);
        public readonly float DistanceSquaredTo(in RotRect rr) => rr.DistanceSquaredTo(in this);
        public readonly float DistanceTo(in Sector sector) => sector.DistanceTo(in this);
        public readonly float DistanceSquaredTo(in Sector sector) => sector.DistanceSquaredTo(in this);

        #endregion

        #region Sides and transforms

        /// <summary>
        /// A ray stays on one side only when it starts there and never turns toward the line.
        /// </summary>
        public readonly bool IsLeftOf(float x) => Point1.X < x && Point2.X <= Point1.X;
        /// <summary>
        /// Mirror of IsLeftOf: the start must lie strictly past x and the ray must not head back
        /// toward it. The ray (5, 0)→(5, 9) is right of 4, while (5, 0)→(4, 9) is not.
        /// </summary>
        public readonly bool IsRightOf(float x) => Point1.X > x && Point2.X >= Point1.X;
        /// <summary>
        /// With Y growing downward, above means smaller Y. The ray must start above y and must not
        /// head downward.
        /// </summary>
        public readonly bool IsAbove(float y) => Point1.Y < y && Point2.Y <= Point1.Y;
        public readonly bool IsBelow(float y) => Point1.Y > y && Point2.Y >= Point1.Y;

        /// <summary>
        /// Both points are turned, so the start and the direction turn together.
        /// </summary>
        public readonly Ray RotateAround(in Vector2 point, float radians)
            => new(Point1.RotateAround(in point, radians), Point2.RotateAround(in point, radians));
        readonly IShape I2DShape.RotateAround(in Vector2 point, float radians) => RotateAround(in point, radians);

        public readonly Ray RotateAroundOrigin(float radians)
            => new(Point1.RotateAroundOrigin(radians), Point2.RotateAroundOrigin(radians));
        readonly IShape I2DShape.RotateAroundOrigin(float radians) => RotateAroundOrigin(radians);

        /// <summary>
        /// Both points move by the same offset, so the direction is unchanged.
        /// </summary>
        public static Ray operator +(in Ray s, in Vector2 offset) => new(s.Point1 + offset, s.Point2 + offset);
        public static Ray operator -(in Ray s, in Vector2 offset) => new(s.Point1 - offset, s.Point2 - offset);

        #endregion

        #region Equality, ordering, text

        /// <summary>
        /// Compares the two stored points, so rays that cover the same half-line with a different
        /// Point2 are unequal. For example, (0, 0)→(1, 0) and (0, 0)→(2, 0) are not equal.
        /// </summary>
        public readonly bool Equals(in Ray other) => Point1.Equals(in other.Point1) && Point2.Equals(in other.Point2);
        readonly bool IEquatable<Ray>.Equals(Ray other) => Equals(in other);
        public override readonly bool Equals(object? obj) => obj is Ray other && Equals(in other);
        public override readonly int GetHashCode() => HashCode.Combine(Point1, Point2);

        /// <summary>
        /// Orders by Point1, then Point2.
        /// </summary>
        public readonly int CompareTo(in Ray other)
        {
            var res = Point1.CompareTo(in other.Point1);
            return res != 0 ? res : Point2.CompareTo(in other.Point2);
        }
        readonly int IComparable<Ray>.CompareTo(Ray other) => CompareTo(in other);
        /// <summary>
        /// Unboxing a null or non-Ray argument throws, since the cast is not checked first.
        /// </summary>
        readonly int IComparable.CompareTo(object? obj) => CompareTo((Ray)obj!);

        public static bool operator ==(in Ray a, in Ray b) => a.Point1 == b.Point1 && a.Point2 == b.Point2;
        public static bool operator !=(in Ray a, in Ray b) => !(a == b);

        public override readonly string ToString() => $"{{Point1={Point1}, Point2={Point2}}}";
        /// <summary>
        /// The format and provider are passed on to each point's own ToString.
        /// </summary>
        public readonly string ToString(string? format, IFormatProvider? provider)
            => $"{{Point1={Point1.ToString(format!, provider!)}, Point2={Point2.ToString(format!, provider!)}}}";

        #endregion
    }
}
