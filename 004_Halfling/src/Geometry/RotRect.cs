/*
 * Holds a rectangle as three fields: an unturned Rect, a pivot Location and a Rotation, with every
 * world-space point derived on demand through ToWorld. Most tests against another shape turn that
 * shape back by -Rotation about Location and hand it to the matching Rect method, since turning
 * does not change whether shapes meet or how far apart they are. Tests against Rect or another
 * RotRect turn neither shape. Instead they list both shapes' world corners in the same cyclic
 * order and use a separating-axis test, or the least distance over the 16 pairs of edges. Size,
 * Width, Height, Right, Bottom and PreMultiply change the struct in place; the other members
 * return new values.
 */
using System;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// The axis-aligned Rect turned by Rotation about the pivot Location (usually a corner or the
    /// center of Rect). Tests are done in the rectangle's own frame: the other shape is turned
    /// back by Rotation about Location and tested against Rect.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct RotRect : ISector<RotRect>
    {
        /// <summary>
        /// Zero is a rectangle of no size at the origin, with its pivot at that point and no
        /// rotation.
        /// </summary>
        public static readonly RotRect Zero = new RotRect(0, 0, 0, 0, Direction.Zero);

        /// <summary>
        /// The rectangle before it is turned.
        /// </summary>
        [Serialize]
        public Rect Rect;

        /// <summary>
        /// The point the rectangle is turned about.
        /// </summary>
        [Serialize]
        public Vector2 Location;

        [Serialize]
        public Direction Rotation;

        /// <summary>
        /// The rectangle turned about its top-left corner.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RotRect(in Rect rect, Direction rotation)
        {
            Rect = rect;
            Location = rect.Location;
            Rotation = rotation;
        }

        /// <summary>
        /// The pivot is stored exactly as given and need not lie inside rect; all turning is done
        /// about it.
        /// </summary>
        public RotRect(in Rect rect, in Vector2 pivot, Direction rotation)
        {
            Rect = rect;
            Location = pivot;
            Rotation = rotation;
        }

        /// <summary>
        /// The rectangle of no size at <paramref name="location"/>, unturned.
        /// </summary>
        public RotRect(in Vector2 location)
            : this(in location, Vector2.Zero, Direction.Zero)
        {
        }

        /// <summary>
        /// Here location is both the top-left corner of Rect and the pivot, so the rectangle turns
        /// about its top-left corner.
        /// </summary>
        public RotRect(in Vector2 location, in Vector2 size, Direction rotation)
        {
            Rect = new Rect(in location, in size);
            Location = location;
            Rotation = rotation;
        }

        public RotRect(in Vector2 location, float width, float height, Direction rotation)
        {
            Rect = new Rect(in location, width, height);
            Location = location;
            Rotation = rotation;
        }

        /// <summary>
        /// Location is copied from the Rect just built, so the pivot is the top-left corner at (x,
        /// y).
        /// </summary>
        public RotRect(float x, float y, float width, float height, Direction rotation)
        {
            Rect = new Rect(x, y, width, height);
            Location = Rect.Location;
            Rotation = rotation;
        }

        /// <summary>
        /// A rectangle of the given size turned by `rotation` about its own center, which is `center`.
        /// </summary>
        public static RotRect CenteredOn(in Vector2 center, in Vector2 size, Direction rotation)
            => new RotRect(Rect.CenteredOn(in center, in size), in center, rotation);

        #region Corners, edges and sizes

        /// <summary>
        /// The Size, Width and Height setters change only Rect. Location and Rotation stay, so the
        /// resized rectangle still turns about the same pivot.
        /// </summary>
        public Vector2 Size
        {
            readonly get => Rect.Size;
            set => Rect.Size = value;
        }

        public float Width
        {
            readonly get => Rect.Width;
            set => Rect.Width = value;
        }

        public float Height
        {
            readonly get => Rect.Height;
            set => Rect.Height = value;
        }

        /// <summary>
        /// The middle point, turned with the rectangle.
        /// </summary>
        public readonly Vector2 Center => ToWorld(Rect.Center);

        /// <summary>
        /// The corners in order around the rectangle: top-left, top-right, bottom-right,
        /// bottom-left of Rect, each turned by Rotation.
        /// </summary>
        public readonly Vector2 Corner1 => ToWorld(Rect.TopLeftCorner);
        /// <summary>
        /// Every corner goes through ToWorld, so each read turns one point of Rect about Location
        /// by Rotation.
        /// </summary>
        public readonly Vector2 Corner2 => ToWorld(Rect.TopRightCorner);
        public readonly Vector2 Corner3 => ToWorld(Rect.BottomRightCorner);
        public readonly Vector2 Corner4 => ToWorld(Rect.BottomLeftCorner);

        /// <summary>
        /// Each edge joins two corners that follow one another in the cyclic order, so the four
        /// edges close the outline.
        /// </summary>
        public readonly Segment Edge1 => new Segment(Corner1, Corner2);
        public readonly Segment Edge2 => new Segment(Corner2, Corner3);
        public readonly Segment Edge3 => new Segment(Corner3, Corner4);
        public readonly Segment Edge4 => new Segment(Corner4, Corner1);

        /// <summary>
        /// This is the axis-aligned box around the four turned corners. It is rebuilt on every
        /// read, so each read turns four points.
        /// </summary>
        public readonly Rect BoundingRect => Rect.BoundPoints(Corner1, Corner2, Corner3, Corner4);

        /// <summary>
        /// Left and Top are read-only. They follow the bounding box, which moves whenever Rect,
        /// Location or Rotation changes.
        /// </summary>
        public readonly float Left => BoundingRect.Left;
        public readonly float Top => BoundingRect.Top;

        /// <summary>
        /// Reads the right edge of the bounding rect. Setting it moves the right edge of the
        /// unturned Rect, measured in the rectangle's own frame about Location (as when a dragged
        /// corner is turned back into that frame); with no rotation the two are the same edge.
        /// </summary>
        public float Right
        {
            readonly get => BoundingRect.Right;
            set => Rect.Right = value;
        }

        /// <summary>
        /// Reads the bottom edge of the bounding rect. Setting it moves the bottom edge of the
        /// unturned Rect, as Right does.
        /// </summary>
        public float Bottom
        {
            readonly get => BoundingRect.Bottom;
            set => Rect.Bottom = value;
        }

        /// <summary>
        /// Turning keeps the area, so it is read straight from the unturned Rect.
        /// </summary>
        public readonly float Area => Rect.Area;

        /// <summary>
        /// ToWorld and ToLocal turn by Rotation and by -Rotation about the same pivot, so each
        /// undoes the other. With Rotation at zero both return the point unchanged.
        /// </summary>
        readonly Vector2 ToWorld(in Vector2 local) => local.RotateAround(in Location, Rotation);
        readonly Vector2 ToLocal(in Vector2 world) => world.RotateAround(in Location, -Rotation);

        /// <summary>
        /// The same rectangle with its sides moved out by dx and dy in its own frame; the pivot
        /// stays.
        /// </summary>
        public readonly RotRect Inflate(float dx, float dy) => new RotRect(Rect.Inflate(dx, dy), in Location, Rotation);
        /// <summary>
        /// This moves all four sides out by the same d in the rectangle's own frame.
        /// </summary>
        public readonly RotRect Inflate(float d) => Inflate(d, d);

        /// <summary>
        /// The same area with a non-negative width and height (a rectangle dragged up or left has
        /// a negative size); the pivot and rotation stay.
        /// </summary>
        public readonly RotRect Regularize() => new RotRect(Rect.Regularize(), in Location, Rotation);

        /// <summary>
        /// Turns this rectangle by <paramref name="rotation"/>. With <paramref name="asLocalToWorld"/>
        /// the turn comes before its own rotation, in its own frame and about its center (which
        /// stays where it is); otherwise it comes after, about the world origin.
        /// </summary>
        public void PreMultiply(Direction rotation, bool asLocalToWorld)
        {
            // Without asLocalToWorld the whole rectangle, pivot included, is turned about the
            // world origin by RotateAroundOrigin.
            if (!asLocalToWorld)
            {
                this = RotateAroundOrigin(rotation);
                return;
            }
            // Center must be read before Rect and Location change, because it is derived from
            // both.
            Vector2 center = Center;
            // This rebuilds Rect with the same size, centered on the current world center. For
            // example, Rect (0,0,4,2) with its pivot at (0,0) and no rotation has its center at
            // (2,1); the new Rect is (0,0,4,2) with its pivot at (2,1).
            Rect = new Rect(center.X - Rect.Width / 2, center.Y - Rect.Height / 2, Rect.Width, Rect.Height);
            // Once the pivot is the center, turning leaves the center where it is, so adding the
            // rotation turns the rectangle in place.
            Location = center;
            Rotation = Rotation + rotation;
        }

        /// <summary>
        /// This allocates a new array on each call. The order matters, because the polygon helpers
        /// treat neighbouring entries as edges.
        /// </summary>
        readonly Vector2[] Corners() => new[] { Corner1, Corner2, Corner3, Corner4 };

        #endregion

        #region Polygon helpers

        /// <summary>
        /// Separating-axis test of two convex quadrilaterals given by their corners in order.
        /// </summary>
        static bool QuadsIntersect(Vector2[] a, Vector2[] b) => !HasSeparatingAxis(a, b) && !HasSeparatingAxis(b, a);

        /// <summary>
        /// Only the edge normals of a are tried here, so QuadsIntersect calls this in both
        /// directions to cover the axes of both quads.
        /// </summary>
        static bool HasSeparatingAxis(Vector2[] a, Vector2[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                // The next index wraps around, so the last corner pairs with the first to close
                // the outline.
                var axis = (a[(i + 1) % a.Length] - a[i]).Perp();
                // A zero-length edge, as with a rectangle of no size, gives no axis and is
                // skipped. If every edge is skipped, no separation is found.
                if (axis == Vector2.Zero) continue;
                float aMin = float.PositiveInfinity, aMax = float.NegativeInfinity;
                float bMin = float.PositiveInfinity, bMax = float.NegativeInfinity;
                foreach (var p in a)
                {
                    var d = p.Dot(in axis);
                    aMin = MathF.Min(aMin, d);
                    aMax = MathF.Max(aMax, d);
                }
                foreach (var p in b)
                {
                    var d = p.Dot(in axis);
                    bMin = MathF.Min(bMin, d);
                    bMax = MathF.Max(bMax, d);
                }
                // The comparisons are strict, so projections that only touch do not separate the
                // shapes. For example, a spanning [0,2] and b spanning [2,3] count as meeting.
                if (aMax < bMin || bMax < aMin) return true;
            }
            return false;
        }

        /// <summary>
        /// Distance squared between two quadrilaterals that do not meet: the least distance
        /// between their edges.
        /// </summary>
        static float QuadsDistanceSquared(Vector2[] a, Vector2[] b)
        {
            // Overlapping quads have distance 0. For quads that do not overlap, the closest points
            // lie on their edges, so the search below over the 4×4 edge pairs finds the distance.
            if (QuadsIntersect(a, b)) return 0;
            var best = float.PositiveInfinity;
            for (int i = 0; i < a.Length; i++)
            {
                var ea = new Segment(a[i], a[(i + 1) % a.Length]);
                for (int j = 0; j < b.Length; j++)
                    best = MathF.Min(best, ea.DistanceSquaredTo(new Segment(b[j], b[(j + 1) % b.Length])));
            }
            return best;
        }

        /// <summary>
        /// The corners follow the same order as Corners, so an axis-aligned Rect can be tested as a
        /// quad beside a turned one.
        /// </summary>
        static Vector2[] RectCorners(in Rect r) => new[] { r.TopLeftCorner, r.TopRightCorner, r.BottomRightCorner, r.BottomLeftCorner };

        #endregion

        #region Contains

        /// <summary>
        /// A shape given only as IShape is handed to GeometryHelpers, which receives this rectangle
        /// as well.
        /// </summary>
        public readonly bool Contains(in IShape s) => GeometryHelpers.Contains(this, s);
        /// <summary>
        /// The point is turned back into the rectangle's own frame and tested against the unturned
        /// Rect.
        /// </summary>
        public readonly bool Contains(in Vector2 point) => Rect.Contains(ToLocal(in point));
        /// <summary>
        /// Turning the circle back by -Rotation about Location puts it in the frame where Rect is
        /// axis-aligned. The radius is not changed by turning.
        /// </summary>
        public readonly bool Contains(in Circle circle) => Rect.Contains(circle.RotateAround(in Location, -Rotation));
        public readonly bool Contains(in Segment segment) => Rect.Contains(segment.RotateAround(in Location, -Rotation));
        /// <summary>
        /// Rays and lines run without end, so this finite rectangle is reported as never holding
        /// them.
        /// </summary>
        public readonly bool Contains(in Ray ray) => false;
        public readonly bool Contains(in Line line) => false;
        public readonly bool Contains(in Rect rect) => Rect.Contains(rect.RotateAround(in Location, -Rotation));
        public readonly bool Contains(in RotRect rr) => Rect.Contains(rr.RotateAround(in Location, -Rotation));
        public readonly bool Contains(in Sector sector) => Rect.Contains(sector.RotateAround(in Location, -Rotation));

        readonly bool IShapeMethods<IShape>.ContainedBy(in IShape s) => GeometryHelpers.ContainedBy(this, s);
        readonly bool IShapeMethods<Circle>.ContainedBy(in Circle s) => s.Contains(in this);
        readonly bool IShapeMethods<Line>.ContainedBy(in Line s) => s.Contains(in this);
        readonly bool IShapeMethods<Ray>.ContainedBy(in Ray s) => s.Contains(in this);
        readonly bool IShapeMethods<Rect>.ContainedBy(in Rect s) => s.Contains(in this);
        readonly bool IShapeMethods<RotRect>.ContainedBy(in RotRect s) => s.Contains(in this);
        readonly bool IShapeMethods<Sector>.ContainedBy(in Sector s) => s.Contains(in this);
        readonly bool IShapeMethods<Segment>.ContainedBy(in Segment s) => s.Contains(in this);
        /// <summary>
        /// A point can hold this rectangle only when the rectangle has no size and its turned
        /// top-left corner is that point.
        /// </summary>
        readonly bool IShapeMethods<Vector2>.ContainedBy(in Vector2 s) => Rect.Width == 0 && Rect.Height == 0 && Corner1 == s;

        #endregion

        #region IntersectsWith

        public readonly bool IntersectsWith(in IShape s) => GeometryHelpers.IntersectsWith(this, s);
        /// <summary>
        /// A point meets the rectangle exactly when the rectangle holds it.
        /// </summary>
        public readonly bool IntersectsWith(in Vector2 point) => Contains(in point);
        /// <summary>
        /// As in Contains, the other shape is turned back into the rectangle's own frame and tested
        /// against Rect.
        /// </summary>
        public readonly bool IntersectsWith(in Circle circle) => Rect.IntersectsWith(circle.RotateAround(in Location, -Rotation));
        public readonly bool IntersectsWith(in Segment segment) => Rect.IntersectsWith(segment.RotateAround(in Location, -Rotation));
        public readonly bool IntersectsWith(in Ray ray) => Rect.IntersectsWith(ray.RotateAround(in Location, -Rotation));
        public readonly bool IntersectsWith(in Line line) => Rect.IntersectsWith(line.RotateAround(in Location, -Rotation));
        /// <summary>
        /// Both shapes are given as corner lists in world space, so neither is turned before the
        /// separating-axis test.
        /// </summary>
        public readonly bool IntersectsWith(in Rect rect) => QuadsIntersect(Corners(), RectCorners(in rect));
        public readonly bool IntersectsWith(in RotRect rr) => QuadsIntersect(Corners(), rr.Corners());
        public readonly bool IntersectsWith(in Sector sector) => Rect.IntersectsWith(sector.RotateAround(in Location, -Rotation));

        #endregion

        #region FindIntersection

        readonly IShape? IShapeMethods<IShape>.FindIntersection(in IShape s) => GeometryHelpers.FindIntersection(this, s);
        /// <summary>
        /// Only a point gives a result here: the point itself when it lies in the rectangle,
        /// otherwise null.
        /// </summary>
        readonly IShape? IShapeMethods<Vector2>.FindIntersection(in Vector2 point) => Contains(in point) ? point : null;
        readonly IShape? IShapeMethods<Circle>.FindIntersection(in Circle s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Line>.FindIntersection(in Line s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Ray>.FindIntersection(in Ray s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Rect>.FindIntersection(in Rect s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<RotRect>.FindIntersection(in RotRect s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Sector>.FindIntersection(in Sector s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Segment>.FindIntersection(in Segment s) => throw new NotSupportedException();

        #endregion

        #region Distances

        public readonly float DistanceTo(in IShape s) => GeometryHelpers.DistanceTo(this, s);
        public readonly float DistanceSquaredTo(in IShape s) => GeometryHelpers.DistanceSquaredTo(this, s);

        /// <summary>
        /// Turning keeps distances, so the distance measured in the rectangle's own frame is the
        /// world distance.
        /// </summary>
        public readonly float DistanceTo(in Vector2 point) => Rect.DistanceTo(ToLocal(in point));
        public readonly float DistanceSquaredTo(in Vector2 point) => Rect.DistanceSquaredTo(ToLocal(in point));
        public readonly float DistanceTo(in Circle s) => Rect.DistanceTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceSquaredTo(in Circle s) => Rect.DistanceSquaredTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceTo(in Segment s) => Rect.DistanceTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceSquaredTo(in Segment s) => Rect.DistanceSquaredTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceTo(in Ray s) => Rect.DistanceTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceSquaredTo(in Ray s) => Rect.DistanceSquaredTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceTo(in Line s) => Rect.DistanceTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceSquaredTo(in Line s) => Rect.DistanceSquaredTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceTo(in Sector s) => Rect.DistanceTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceSquaredTo(in Sector s) => Rect.DistanceSquaredTo(s.RotateAround(in Location, -Rotation));
        public readonly float DistanceTo(in Rect s) => MathF.Sqrt(DistanceSquaredTo(in s));
        /// <summary>
        /// Rectangle-to-rectangle distance works on world corner lists and is 0 when the quads
        /// overlap. The non-squared forms above take the square root of this result.
        /// </summary>
        public readonly float DistanceSquaredTo(in Rect s) => QuadsDistanceSquared(Corners(), RectCorners(in s));
        public readonly float DistanceTo(in RotRect s) => MathF.Sqrt(DistanceSquaredTo(in s));
        public readonly float DistanceSquaredTo(in RotRect s) => QuadsDistanceSquared(Corners(), s.Corners());

        #endregion

        #region Sides and transforms

        /// <summary>
        /// The side tests use the bounding box of the turned corners, not the unturned Rect.
        /// </summary>
        public readonly bool IsLeftOf(float x) => BoundingRect.IsLeftOf(x);
        public readonly bool IsRightOf(float x) => BoundingRect.IsRightOf(x);
        public readonly bool IsAbove(float y) => BoundingRect.IsAbove(y);
        public readonly bool IsBelow(float y) => BoundingRect.IsBelow(y);

        /// <summary>
        /// The pivot turns about the point and the rectangle moves with it.
        /// </summary>
        public readonly RotRect RotateAround(in Vector2 point, float radians)
        {
            // The pivot moves by the turn, and Rect is shifted by the pivot's move so the pivot
            // keeps its place within Rect. For example, a pivot at (1,0) turned a half turn about
            // the origin goes to (-1,0), and Rect shifts by (-2,0).
            var pivot = Location.RotateAround(in point, radians);
            // The turn is added to Rotation as radians, so the new rectangle is the old one turned
            // as a whole about the point.
            return new RotRect(Rect + (pivot - Location), in pivot, (Direction)((float)Rotation + radians));
        }
        readonly IShape I2DShape.RotateAround(in Vector2 point, float radians) => RotateAround(in point, radians);
        /// <summary>
        /// This turns about Vector2.Zero, so the pivot, and the rectangle with it, turns about the
        /// world origin.
        /// </summary>
        public readonly RotRect RotateAroundOrigin(float radians) => RotateAround(Vector2.Zero, radians);
        readonly IShape I2DShape.RotateAroundOrigin(float radians) => RotateAroundOrigin(radians);

        /// <summary>
        /// Moving the rectangle moves both Rect and its pivot by the same offset, so Rotation keeps
        /// the same meaning.
        /// </summary>
        public static RotRect operator +(in RotRect rr, in Vector2 offset) => new RotRect(rr.Rect + offset, rr.Location + offset, rr.Rotation);
        public static RotRect operator -(in RotRect rr, in Vector2 offset) => new RotRect(rr.Rect - offset, rr.Location - offset, rr.Rotation);

        /// <summary>
        /// An axis-aligned Rect becomes a RotRect with no rotation, pivoted at its top-left corner.
        /// </summary>
        public static implicit operator RotRect(in Rect rect) => new RotRect(in rect, Direction.Zero);
        /// <summary>
        /// An IntRect is first cast to Rect, then pivoted at its top-left corner with no rotation.
        /// </summary>
        public static implicit operator RotRect(in IntRect rect) => new RotRect((Rect)rect, Direction.Zero);

        #endregion

        #region Equality, ordering, text

        /// <summary>
        /// Two values are equal only when Rect, pivot and rotation all match. The same rectangle
        /// stored with a different pivot is not equal.
        /// </summary>
        public readonly bool Equals(in RotRect other) => Rect.Equals(in other.Rect) && Location.Equals(in other.Location) && Rotation.Equals(other.Rotation);
        readonly bool IEquatable<RotRect>.Equals(RotRect other) => Equals(in other);
        public override readonly bool Equals(object? obj) => obj is RotRect r && Equals(in r);
        /// <summary>
        /// The hash combines the same three fields that Equals compares.
        /// </summary>
        public override readonly int GetHashCode() => HashCode.Combine(Rect, Location, Rotation);

        /// <summary>
        /// The order is by Rect first, then by pivot, and then by rotation compared as a float.
        /// </summary>
        public readonly int CompareTo(in RotRect other)
        {
            var res = Rect.CompareTo(in other.Rect);
            if (res != 0) return res;
            res = Location.CompareTo(in other.Location);
            return res != 0 ? res : ((float)Rotation).CompareTo((float)other.Rotation);
        }
        readonly int IComparable<RotRect>.CompareTo(RotRect other) => CompareTo(in other);
        /// <summary>
        /// Any object that is not a RotRect makes the cast throw.
        /// </summary>
        readonly int IComparable.CompareTo(object? obj) => CompareTo((RotRect)obj!);

        public static bool operator ==(in RotRect a, in RotRect b) => a.Rect == b.Rect && a.Location == b.Location && a.Rotation == b.Rotation;
        public static bool operator !=(in RotRect a, in RotRect b) => !(a == b);

        public override readonly string ToString() => $"{{Rect={Rect}, Location={Location}, Rotation={Rotation}}}";
        /// <summary>
        /// The format and provider are passed on to each of the three parts.
        /// </summary>
        public readonly string ToString(string? format, IFormatProvider? provider)
            => $"{{Rect={Rect.ToString(format, provider)}, Location={Location.ToString(format!, provider!)}, Rotation={((float)Rotation).ToString(format, provider)}}}";

        #endregion
    }
}
