/*
 * Models a filled circle by its Center and Radius and implements the plane-shape contract for it.
 * Overloads taking IShape go to GeometryHelpers, which picks one of the typed overloads here by
 * the other shape's runtime type. ContainedBy, and the IntersectsWith tests for rects, rotated
 * rects and sectors, instead call the other shape's own method with this circle. Every member is
 * readonly or static and returns a new value, so a Circle changes only when its two fields are
 * assigned. The intersection shape is computed only with a point or a nested circle; the other
 * pairs throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// A filled circle: every point within Radius of Center, the rim included.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct Circle : ISector<Circle>
    {
        /// <summary>
        /// BoundPoints returns this point circle at the origin for an empty sequence.
        /// </summary>
        public static readonly Circle Zero = new Circle(0, 0, 0);

        [Serialize]
        public Vector2 Center;
        [Serialize]
        public float Radius;

        /// <summary>
        /// AggressiveInlining asks the JIT to inline this constructor, the one the transforms and
        /// operators use.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Circle(in Vector2 center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        public Circle(float x, float y, float radius)
        {
            Center = new Vector2(x, y);
            Radius = radius;
        }

        /// <summary>
        /// A circle of radius 0 at a point.
        /// </summary>
        public Circle(in Vector2 center)
        {
            // With radius 0, Contains(point) holds only for the center itself, since it needs a
            // squared distance of at most 0.
            Center = center;
            Radius = 0;
        }

        /// <summary>
        /// e.g. Radius 2 gives about 12.566.
        /// </summary>
        public readonly float Area => MathF.PI * Radius * Radius;

        public readonly float Perimeter => Mathx.TwoPi * Radius;

        /// <summary>
        /// The square spans the circle on both axes: center (5, 5) with radius 2 gives Rect(3, 3,
        /// 4, 4).
        /// </summary>
        public readonly Rect BoundingRect => new Rect(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);

        /// <summary>
        /// A field cannot implement an interface property, so this explicit member returns the
        /// Center field for IBounded2DShape.
        /// </summary>
        readonly Vector2 IBounded2DShape.Center => Center;

        /// <summary>
        /// The point of the rim in the given direction from the center.
        /// </summary>
        public readonly Vector2 FindPointAtDirection(Direction direction) => Center + Vector2.FromAngle(direction) * Radius;

        /// <summary>
        /// Where the rims of two circles cross: the crossing on the left of the line from this
        /// center to the other's, or null when the rims do not cross (apart, or one inside the other).
        /// </summary>
        public readonly Vector2? FindPerimeterIntersection(in Circle other)
        {
            var d = Center.DistanceTo(in other.Center);
            // d == 0 is excluded before the divisions below, since concentric rims either miss or
            // coincide; d above the radius sum means apart, and d below the radius difference
            // means nested.
            if (d == 0 || d > Radius + other.Radius || d < MathF.Abs(Radius - other.Radius)) return null;
            // a is the distance from this center, along the line of centers, to the chord joining
            // the crossings: (r1² − r2² + d²) / 2d. For radii 5 and 5 with centers (0, 0) and (6,
            // 0), a = 36 / 12 = 3.
            var a = (Radius * Radius - other.Radius * other.Radius + d * d) / (2 * d);
            // h is half the chord, by Pythagoras from Radius and a: here sqrt(25 − 9) = 4. The Max
            // stops rounding from giving a NaN when the rims just touch and h should be 0.
            var h = MathF.Sqrt(MathF.Max(0, Radius * Radius - a * a));
            var dir = (other.Center - Center) / d;
            var mid = Center + dir * a;
            // Steps h along the perpendicular from the chord's midpoint, here (3, 0), giving one
            // crossing; the other, mid − dir.Perp() * h, is not returned.
            return mid + dir.Perp() * h;
        }

        /// <summary>
        /// The same circle with its radius grown by amount (shrunk when negative).
        /// </summary>
        public readonly Circle Inflate(float amount) => new Circle(in Center, Radius + amount);

        /// <summary>
        /// The point of the circle nearest to `point`: the point itself when inside.
        /// </summary>
        public readonly Vector2 ClampPoint(in Vector2 point)
        {
            // Squared values let points inside be answered without a square root.
            var d2 = Center.DistanceSquaredTo(in point);
            if (d2 <= Radius * Radius) return point;
            // Scales the offset to length Radius along the same ray: center (0, 0), radius 2,
            // point (6, 8) gives d2 = 100, scale 0.2, result (1.2, 1.6). Here d2 exceeds Radius²,
            // which is never negative, so the root is never 0.
            return Center + (point - Center) * (Radius / MathF.Sqrt(d2));
        }

        #region Contains

        public readonly bool Contains(in IShape s) => GeometryHelpers.Contains(this, s);

        /// <summary>
        /// The rim counts as inside.
        /// </summary>
        public readonly bool Contains(in Vector2 point) => Center.DistanceSquaredTo(in point) <= Radius * Radius;

        /// <summary>
        /// A nested circle's farthest point lies its center distance plus circle.Radius from this
        /// center: radius 5 holds a radius 3 circle whose center is 2 away, touching from inside.
        /// </summary>
        public readonly bool Contains(in Circle circle)
            => circle.Radius <= Radius && Center.DistanceTo(in circle.Center) + circle.Radius <= Radius;

        /// <summary>
        /// A circle is convex, so a segment with both ends inside lies wholly inside.
        /// </summary>
        public readonly bool Contains(in Segment segment) => Contains(in segment.Point1) && Contains(in segment.Point2);

        /// <summary>
        /// Rays and lines are unbounded, so no circle holds one.
        /// </summary>
        public readonly bool Contains(in Ray ray) => false;
        public readonly bool Contains(in Line line) => false;

        /// <summary>
        /// Both shapes are convex, so the four corners decide.
        /// </summary>
        public readonly bool Contains(in Rect rect)
            => Contains(rect.TopLeftCorner) && Contains(rect.TopRightCorner)
            && Contains(rect.BottomLeftCorner) && Contains(rect.BottomRightCorner);

        public readonly bool Contains(in RotRect rr)
            => Contains(rr.Corner1) && Contains(rr.Corner2) && Contains(rr.Corner3) && Contains(rr.Corner4);

        /// <summary>
        /// The sector's apex, the ends of its arc and the point of its arc farthest from this center
        /// must all be inside.
        /// </summary>
        public readonly bool Contains(in Sector sector)
        {
            var sc = sector.Circle;
            if (!Contains(in sc.Center)
                || !Contains(sc.FindPointAtDirection(sector.Arc.NearEdge))
                || !Contains(sc.FindPointAtDirection(sector.Arc.FarEdge)))
                return false;
            // With shared centers there is no direction away from this center, and every arc point
            // lies sc.Radius away, so the radii decide.
            if (sc.Center == Center)
                return sc.Radius <= Radius;
            // The sector's rim point farthest from this center lies in the direction from this
            // center to the sector's; when that direction is outside the arc, the farthest arc
            // point is one of the ends already tested.
            var away = Center.DirectionTo(in sc.Center);
            return !sector.Arc.Contains(away) || Contains(sc.FindPointAtDirection(away));
        }

        /// <summary>
        /// Each ContainedBy asks the other shape whether it contains this circle.
        /// </summary>
        readonly bool IShapeMethods<IShape>.ContainedBy(in IShape s) => GeometryHelpers.ContainedBy(this, s);
        readonly bool IShapeMethods<Circle>.ContainedBy(in Circle s) => s.Contains(in this);
        readonly bool IShapeMethods<Line>.ContainedBy(in Line s) => s.Contains(in this);
        readonly bool IShapeMethods<Ray>.ContainedBy(in Ray s) => s.Contains(in this);
        readonly bool IShapeMethods<Rect>.ContainedBy(in Rect s) => s.Contains(in this);
        readonly bool IShapeMethods<RotRect>.ContainedBy(in RotRect s) => s.Contains(in this);
        readonly bool IShapeMethods<Sector>.ContainedBy(in Sector s) => s.Contains(in this);
        readonly bool IShapeMethods<Segment>.ContainedBy(in Segment s) => s.Contains(in this);
        /// <summary>
        /// A point holds a circle only when the circle has no extent and sits exactly on it.
        /// </summary>
        readonly bool IShapeMethods<Vector2>.ContainedBy(in Vector2 s) => Radius <= 0 && Center == s;

        #endregion

        #region IntersectsWith

        /// <summary>
        /// Dispatches on the runtime type of s to one of this circle's typed overloads.
        /// </summary>
        public readonly bool IntersectsWith(in IShape s) => GeometryHelpers.IntersectsWith(this, s);

        /// <summary>
        /// Same as Intersects: true when the circles overlap or touch.
        /// </summary>
        public readonly bool IntersectsWith(in Circle circle)
        {
            // Compares the squared center distance with the squared radius sum, avoiding a root;
            // touching counts: radii 2 and 3 with centers 5 apart give 25 <= 25.
            var r = Radius + circle.Radius;
            return Center.DistanceSquaredTo(in circle.Center) <= r * r;
        }

        public readonly bool Intersects(in Circle circle) => IntersectsWith(in circle);

        public readonly bool IntersectsWith(in Vector2 point) => Contains(in point);
        /// <summary>
        /// The circle meets a segment, ray or line exactly when its center is within Radius of it.
        /// </summary>
        public readonly bool IntersectsWith(in Segment segment) => segment.DistanceSquaredTo(in Center) <= Radius * Radius;
        public readonly bool IntersectsWith(in Ray ray) => ray.DistanceSquaredTo(in Center) <= Radius * Radius;
        public readonly bool IntersectsWith(in Line line) => line.DistanceSquaredTo(in Center) <= Radius * Radius;
        /// <summary>
        /// These hand the test to the other shape, passing this circle.
        /// </summary>
        public readonly bool IntersectsWith(in Rect rect) => rect.IntersectsWith(in this);
        public readonly bool IntersectsWith(in RotRect rr) => rr.IntersectsWith(in this);
        public readonly bool IntersectsWith(in Sector sector) => sector.IntersectsWith(in this);

        #endregion

        #region FindIntersection

        readonly IShape? IShapeMethods<IShape>.FindIntersection(in IShape s) => GeometryHelpers.FindIntersection(this, s);
        /// <summary>
        /// A point inside is its own intersection, returned as an IShape.
        /// </summary>
        readonly IShape? IShapeMethods<Vector2>.FindIntersection(in Vector2 point) => Contains(in point) ? point : null;

        /// <summary>
        /// The smaller circle when one holds the other, null when they are apart; a partial
        /// overlap is no circle and is not supported.
        /// </summary>
        readonly IShape? IShapeMethods<Circle>.FindIntersection(in Circle circle)
        {
            // Order matters: apart circles return null before the containment checks, so only a
            // lens-shaped partial overlap reaches the throw. Radius 5 at (0, 0) with radius 1 at
            // (2, 0) returns the smaller circle.
            if (!IntersectsWith(in circle)) return null;
            if (Contains(in circle)) return circle;
            if (circle.Contains(in this)) return this;
            throw new NotSupportedException();
        }
        /// <summary>
        /// No intersection shape is built for these pairs; IShape calls routed here by
        /// GeometryHelpers throw as well.
        /// </summary>
        readonly IShape? IShapeMethods<Line>.FindIntersection(in Line s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Ray>.FindIntersection(in Ray s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Rect>.FindIntersection(in Rect s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<RotRect>.FindIntersection(in RotRect s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Sector>.FindIntersection(in Sector s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Segment>.FindIntersection(in Segment s) => throw new NotSupportedException();

        #endregion

        #region Distances

        /// <summary>
        /// Both dispatch through GeometryHelpers by the runtime type of s.
        /// </summary>
        public readonly float DistanceTo(in IShape s) => GeometryHelpers.DistanceTo(this, s);
        public readonly float DistanceSquaredTo(in IShape s) => GeometryHelpers.DistanceSquaredTo(this, s);

        /// <summary>
        /// 0 inside the circle, otherwise the distance to the rim.
        /// </summary>
        public readonly float DistanceTo(in Vector2 point) => MathF.Max(0, Center.DistanceTo(in point) - Radius);
        /// <summary>
        /// Squares the rim distance, not the center distance: center (0, 0), radius 2, point (6, 8)
        /// gives 10 − 2 = 8, so 64; a square root is still taken.
        /// </summary>
        public readonly float DistanceSquaredTo(in Vector2 point) => Squared(DistanceTo(in point));

        /// <summary>
        /// The gap between the rims, clamped to 0 once the circles overlap or touch.
        /// </summary>
        public readonly float DistanceTo(in Circle circle) => MathF.Max(0, Center.DistanceTo(in circle.Center) - Radius - circle.Radius);
        public readonly float DistanceSquaredTo(in Circle circle) => Squared(DistanceTo(in circle));

        /// <summary>
        /// Each subtracts Radius from the other shape's distance to this center, clamping at 0 once
        /// the shape reaches the circle.
        /// </summary>
        public readonly float DistanceTo(in Segment segment) => MathF.Max(0, segment.DistanceTo(in Center) - Radius);
        public readonly float DistanceSquaredTo(in Segment segment) => Squared(DistanceTo(in segment));
        public readonly float DistanceTo(in Ray ray) => MathF.Max(0, ray.DistanceTo(in Center) - Radius);
        public readonly float DistanceSquaredTo(in Ray ray) => Squared(DistanceTo(in ray));
        public readonly float DistanceTo(in Line line) => MathF.Max(0, line.DistanceTo(in Center) - Radius);
        public readonly float DistanceSquaredTo(in Line line) => Squared(DistanceTo(in line));
        public readonly float DistanceTo(in Rect rect) => MathF.Max(0, rect.DistanceTo(in Center) - Radius);
        public readonly float DistanceSquaredTo(in Rect rect) => Squared(DistanceTo(in rect));
        public readonly float DistanceTo(in RotRect rr) => MathF.Max(0, rr.DistanceTo(in Center) - Radius);
        public readonly float DistanceSquaredTo(in RotRect rr) => Squared(DistanceTo(in rr));
        /// <summary>
        /// Sector computes these, given this circle.
        /// </summary>
        public readonly float DistanceTo(in Sector sector) => sector.DistanceTo(in this);
        public readonly float DistanceSquaredTo(in Sector sector) => sector.DistanceSquaredTo(in this);

        /// <summary>
        /// Squares the clamped distances above.
        /// </summary>
        static float Squared(float f) => f * f;

        #endregion

        #region Sides and transforms

        /// <summary>
        /// The tests are strict, so a rim touching the line is on neither side: center (0, 0),
        /// radius 2 gives IsLeftOf(2) false and IsLeftOf(2.1) true. With Y growing downward,
        /// IsAbove needs the lowest rim point, Center.Y + Radius, to be below y in value.
        /// </summary>
        public readonly bool IsLeftOf(float x) => Center.X + Radius < x;
        public readonly bool IsRightOf(float x) => Center.X - Radius > x;
        public readonly bool IsAbove(float y) => Center.Y + Radius < y;
        public readonly bool IsBelow(float y) => Center.Y - Radius > y;

        /// <summary>
        /// Only the center moves; a circle looks the same at any rotation, so Radius is kept.
        /// </summary>
        public readonly Circle RotateAround(in Vector2 point, float radians) => new Circle(Center.RotateAround(in point, radians), Radius);
        /// <summary>
        /// The explicit interface forms return the same circle typed as IShape.
        /// </summary>
        readonly IShape I2DShape.RotateAround(in Vector2 point, float radians) => RotateAround(in point, radians);
        public readonly Circle RotateAroundOrigin(float radians) => new Circle(Center.RotateAroundOrigin(radians), Radius);
        readonly IShape I2DShape.RotateAroundOrigin(float radians) => RotateAroundOrigin(radians);

        /// <summary>
        /// Moves the center by offset and keeps the radius.
        /// </summary>
        public static Circle operator +(in Circle c, in Vector2 offset) => new Circle(c.Center + offset, c.Radius);
        public static Circle operator -(in Circle c, in Vector2 offset) => new Circle(c.Center - offset, c.Radius);

        #endregion

        #region Bounds

        /// <summary>
        /// The smallest circle holding both circles.
        /// </summary>
        public static Circle BoundCircles(in Circle a, in Circle b)
        {
            // A circle that holds the other is already the answer.
            if (a.Contains(in b)) return a;
            if (b.Contains(in a)) return b;
            // After those checks d is nonzero, since of two concentric circles one always holds
            // the other.
            var d = a.Center.DistanceTo(in b.Center);
            // The result reaches from a's far rim to b's far rim along the line of centers, so its
            // diameter is d + a.Radius + b.Radius. For a at (0, 0) with radius 1 and b at (10, 0)
            // with radius 2: radius 6.5, center (5.5, 0), spanning −1 to 12.
            var radius = (d + a.Radius + b.Radius) / 2;
            // The center sits on the line between the two centers, `radius - a.Radius` from a's.
            var center = a.Center + (b.Center - a.Center) * ((radius - a.Radius) / d);
            return new Circle(in center, radius);
        }

        /// <summary>
        /// A circle holding all the points: centered on their bounding rectangle, reaching the
        /// farthest point, plus `padding`. Zero when there are no points.
        /// </summary>
        public static Circle BoundPoints(IEnumerable<Vector2> points, float padding = 0)
        {
            // Rect.BoundPoints is given points and the loop below reads them again, so points
            // should yield the same items on each enumeration.
            var rect = Rect.BoundPoints(points);
            var center = rect.Center;
            // Keeps the largest squared distance from the rect's center; the root is taken once at
            // the end.
            var r2 = 0f;
            // any marks an empty sequence, which yields Zero with no padding added.
            var any = false;
            foreach (var p in points)
            {
                any = true;
                // e.g. (0, 0), (4, 0) and (0, 2) with a rect center of (2, 1) all lie at squared
                // distance 5, giving radius about 2.236 plus padding.
                r2 = MathF.Max(r2, center.DistanceSquaredTo(in p));
            }
            return any ? new Circle(in center, MathF.Sqrt(r2) + padding) : Zero;
        }

        /// <summary>
        /// The cast picks the IEnumerable overload instead of this params overload calling itself.
        /// </summary>
        public static Circle BoundPoints(params Vector2[] points) => BoundPoints((IEnumerable<Vector2>)points);

        #endregion

        #region Interpolation

        /// <summary>
        /// Center and radius are interpolated separately with the same t.
        /// </summary>
        public static Circle Lerp(in Circle from, in Circle to, float t)
            => new Circle(Vector2.Lerp(from.Center, to.Center, t), Mathx.Lerp(from.Radius, to.Radius, t));
        public static Circle EaseIn(in Circle from, in Circle to, float t)
            => new Circle(Vector2.EaseIn(from.Center, to.Center, t), Mathx.EaseIn(from.Radius, to.Radius, t));
        public static Circle EaseOut(in Circle from, in Circle to, float t)
            => new Circle(Vector2.EaseOut(from.Center, to.Center, t), Mathx.EaseOut(from.Radius, to.Radius, t));
        public static Circle EaseInOut(in Circle from, in Circle to, float t)
            => new Circle(Vector2.EaseInOut(from.Center, to.Center, t), Mathx.EaseInOut(from.Radius, to.Radius, t));

        #endregion

        #region Equality, ordering, text

        /// <summary>
        /// Radius.Equals treats two NaN radii as equal, whereas the == operator below compares with
        /// == and does not.
        /// </summary>
        public readonly bool Equals(in Circle other) => Center.Equals(in other.Center) && Radius.Equals(other.Radius);
        readonly bool IEquatable<Circle>.Equals(Circle other) => Equals(in other);
        public override readonly bool Equals(object? obj) => obj is Circle c && Equals(in c);
        /// <summary>
        /// Combines the same two values Equals compares, so equal circles hash alike.
        /// </summary>
        public override readonly int GetHashCode() => HashCode.Combine(Center, Radius);

        /// <summary>
        /// Orders by center, then radius.
        /// </summary>
        public readonly int CompareTo(in Circle other)
        {
            // Radius only breaks ties between equal centers.
            var res = Center.CompareTo(in other.Center);
            return res != 0 ? res : Radius.CompareTo(other.Radius);
        }
        readonly int IComparable<Circle>.CompareTo(Circle other) => CompareTo(in other);
        /// <summary>
        /// A null or non-Circle obj makes the unboxing cast throw.
        /// </summary>
        readonly int IComparable.CompareTo(object? obj) => CompareTo((Circle)obj!);

        public static bool operator ==(in Circle a, in Circle b) => a.Center == b.Center && a.Radius == b.Radius;
        public static bool operator !=(in Circle a, in Circle b) => !(a == b);

        /// <summary>
        /// The doubled braces print literal braces around the two values.
        /// </summary>
        public override readonly string ToString() => $"{{Center={Center}, Radius={Radius}}}";
        public readonly string ToString(string format) => $"{{Center={Center.ToString(format)}, Radius={Radius.ToString(format)}}}";
        public readonly string ToString(IFormatProvider provider) => $"{{Center={Center.ToString(provider)}, Radius={Radius.ToString(provider)}}}";
        /// <summary>
        /// format and provider are passed on even when null; the ! marks only quiet nullable
        /// warnings.
        /// </summary>
        public readonly string ToString(string? format, IFormatProvider? provider)
            => $"{{Center={Center.ToString(format!, provider!)}, Radius={Radius.ToString(format, provider)}}}";

        #endregion
    }
}
