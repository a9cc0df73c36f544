/*
 * Stores an axis-aligned rectangle as a corner plus a size. Its edges, corners, ranges and center
 * are derived from those four fields. It answers containment, intersection and distance against
 * the other shapes, with edges and corners counted as inside. The edge and range setters rewrite
 * X, Y, Width or Height so that the opposite edges stay put, and nothing keeps the size
 * non-negative; Regularize restores that. Segment, ray and line queries use LinearMath's
 * Liang–Barsky clipping. Some pairs, such as rotated rectangles and sectors, are forwarded to the
 * other shape. Rotation returns a RotRect, because a turned rectangle is no longer axis-aligned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// An axis-aligned rectangle: X and Y are its top-left corner (Y grows downward), Width and
    /// Height its size. All tests count the edges as inside.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct Rect : ISector<Rect>
    {
        /// <summary>
        /// Returned by BoundPoints and BoundRects when there is nothing to bound. An empty input
        /// therefore can't be told apart from a zero-size rectangle at the origin.
        /// </summary>
        public static readonly Rect Zero = new Rect(0, 0, 0, 0);

        /// <summary>
        /// X and Y are the top-left corner only while the size is non-negative. With a negative
        /// Width, Left (which is X) lies to the right of Right.
        /// </summary>
        [Serialize]
        public float X;
        [Serialize]
        public float Y;
        /// <summary>
        /// Width and Height are never checked, so edge setters or constructors may leave them
        /// negative. Contains(Vector2) then finds no point inside, since Left &gt; Right or Top
        /// &gt; Bottom.
        /// </summary>
        [Serialize]
        public float Width;
        [Serialize]
        public float Height;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Rect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The size vector's X is the width and its Y the height.
        /// </summary>
        public Rect(in Vector2 location, in Vector2 size)
        {
            X = location.X;
            Y = location.Y;
            Width = size.X;
            Height = size.Y;
        }

        public Rect(in Vector2 location, float width, float height)
        {
            X = location.X;
            Y = location.Y;
            Width = width;
            Height = height;
        }

        #region Edges, corners and sizes

        /// <summary>
        /// Setting an edge moves only that edge: the opposite edge stays where it was.
        /// </summary>
        public float Left
        {
            readonly get => X;
            // Width is updated before X because it needs the old X. With X = 10 and Width = 20
            // (Right 30), setting Left to 5 makes Width 25 and X 5, so Right stays 30.
            set
            {
                Width += X - value;
                X = value;
            }
        }

        public float Top
        {
            readonly get => Y;
            // Same as Left on the vertical axis: Height grows by however far Top moves up, and
            // Bottom stays.
            set
            {
                Height += Y - value;
                Y = value;
            }
        }

        public float Right
        {
            readonly get => X + Width;
            // Only Width changes. Setting Right to the left of X gives a negative Width rather
            // than swapping the edges.
            set => Width = value - X;
        }

        public float Bottom
        {
            readonly get => Y + Height;
            // Only Height changes, so a value above Y leaves a negative Height.
            set => Height = value - Y;
        }

        /// <summary>
        /// The span from Left to Right; setting it sets both edges.
        /// </summary>
        public Range<float> XRange
        {
            readonly get => new Range<float>(Left, Right);
            // Min becomes the left edge and Max − Min the width. A range whose Max is below its
            // Min leaves a negative Width.
            set
            {
                X = value.Min;
                Width = value.Max - value.Min;
            }
        }

        /// <summary>
        /// The span from Top to Bottom; setting it sets both edges.
        /// </summary>
        public Range<float> YRange
        {
            readonly get => new Range<float>(Top, Bottom);
            // Same as XRange on the vertical axis.
            set
            {
                Y = value.Min;
                Height = value.Max - value.Min;
            }
        }

        /// <summary>
        /// The top-left corner; setting it moves the rectangle.
        /// </summary>
        public Vector2 Location
        {
            readonly get => new Vector2(X, Y);
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        public Vector2 Size
        {
            readonly get => new Vector2(Width, Height);
            set
            {
                Width = value.X;
                Height = value.Y;
            }
        }

        /// <summary>
        /// The middle point; setting it moves the rectangle.
        /// </summary>
        public Vector2 Center
        {
            readonly get => new Vector2(X + Width / 2, Y + Height / 2);
            set
            {
                // The size is kept and the corner is placed half a size back from the new center.
                // Width 20, Height 10 and Center (50, 50) give X 40, Y 45.
                X = value.X - Width / 2;
                Y = value.Y - Height / 2;
            }
        }

        /// <summary>
        /// Both use the signed sizes. Area is negative when exactly one of Width and Height is.
        /// </summary>
        public readonly float Area => Width * Height;
        public readonly float Perimeter => 2 * (Width + Height);

        /// <summary>
        /// Corners come from the edge properties. With a negative size, TopLeftCorner is not the
        /// upper-left point on screen.
        /// </summary>
        public readonly Vector2 TopLeftCorner => new Vector2(Left, Top);
        public readonly Vector2 TopRightCorner => new Vector2(Right, Top);
        public readonly Vector2 BottomLeftCorner => new Vector2(Left, Bottom);
        public readonly Vector2 BottomRightCorner => new Vector2(Right, Bottom);

        /// <summary>
        /// The edges chain top-left → top-right → bottom-right → bottom-left and back, which is
        /// clockwise on screen with Y downward. Each edge's Point1 is the previous edge's Point2.
        /// </summary>
        public readonly Segment TopEdge => new Segment(TopLeftCorner, TopRightCorner);
        public readonly Segment RightEdge => new Segment(TopRightCorner, BottomRightCorner);
        public readonly Segment BottomEdge => new Segment(BottomRightCorner, BottomLeftCorner);
        public readonly Segment LeftEdge => new Segment(BottomLeftCorner, TopLeftCorner);

        /// <summary>
        /// An axis-aligned rectangle bounds itself.
        /// </summary>
        public readonly Rect BoundingRect => this;

        /// <summary>
        /// The same rectangle with its sides moved out by dx (left and right) and dy (top and
        /// bottom); negative values shrink it.
        /// </summary>
        public readonly Rect Inflate(float dx, float dy) => new Rect(X - dx, Y - dy, Width + dx * 2, Height + dy * 2);
        /// <summary>
        /// Every side moves out by d, so each size grows by twice d. Rect(10, 10, 20,
        /// 20).Inflate(5) is Rect(5, 5, 30, 30).
        /// </summary>
        public readonly Rect Inflate(float d) => Inflate(d, d);
        public readonly Rect Inflate(in Vector2 d) => Inflate(d.X, d.Y);

        /// <summary>
        /// The rectangle with each side moved in by the margin.
        /// </summary>
        public readonly Rect GetShrinked(in Vector2 margin) => Inflate(-margin.X, -margin.Y);

        /// <summary>
        /// The same area with a non-negative width and height (a rectangle dragged up or left has
        /// a negative size).
        /// </summary>
        public readonly Rect Regularize() => FromEdges(MathF.Min(Left, Right), MathF.Min(Top, Bottom), MathF.Max(Left, Right), MathF.Max(Top, Bottom));

        /// <summary>
        /// Each coordinate goes through Mathx.Clamp between the rectangle's two edges on that axis.
        /// DistanceSquaredTo(Vector2) and IntersectsWith(Circle) measure from the point to this
        /// result.
        /// </summary>
        public readonly Vector2 ClampPoint(in Vector2 point)
            => new Vector2(Mathx.Clamp(point.X, Left, Right), Mathx.Clamp(point.Y, Top, Bottom));

        /// <summary>
        /// Width and Height come from subtracting the edges, so passing them swapped gives a
        /// negative size. Regularize relies on this and rebuilds from min and max edges: Rect(10,
        /// 10, −4, 6) has Left 10 and Right 6, and becomes Rect(6, 10, 4, 6).
        /// </summary>
        public static Rect FromEdges(float left, float top, float right, float bottom) => new Rect(left, top, right - left, bottom - top);

        /// <summary>
        /// Places the corner half the size back from the center. Center (50, 50) with size (20, 10)
        /// gives Rect(40, 45, 20, 10).
        /// </summary>
        public static Rect CenteredOn(in Vector2 center, in Vector2 size) => new Rect(center.X - size.X / 2, center.Y - size.Y / 2, size.X, size.Y);
        public static Rect CenteredOn(in Vector2 center, float width, float height) => CenteredOn(in center, new Vector2(width, height));

        /// <summary>
        /// A rectangle of the given size turned by `rotation` about its own center, which is `center`.
        /// </summary>
        public static RotRect CenteredOn(in Vector2 center, in Vector2 size, Direction rotation) => RotRect.CenteredOn(in center, in size, rotation);

        /// <summary>
        /// The smallest rectangle holding all the points; Zero when there are none.
        /// </summary>
        public static Rect BoundPoints(IEnumerable<Vector2> points)
        {
            // Starting from inverted infinite bounds lets the first point set all four edges.
            float l = float.PositiveInfinity, t = float.PositiveInfinity, r = float.NegativeInfinity, b = float.NegativeInfinity;
            foreach (var p in points)
            {
                if (p.X < l) l = p.X;
                if (p.X > r) r = p.X;
                if (p.Y < t) t = p.Y;
                if (p.Y > b) b = p.Y;
            }
            // An empty input leaves l at +∞ and r at −∞, so l > r and the result is Zero. A single
            // point gives l equal to r, which is a zero-size rectangle at that point.
            return l > r ? Zero : FromEdges(l, t, r, b);
        }

        /// <summary>
        /// The cast makes the call bind to the IEnumerable overload. Passing the array as it is
        /// would pick this params overload again.
        /// </summary>
        public static Rect BoundPoints(params Vector2[] points) => BoundPoints((IEnumerable<Vector2>)points);

        /// <summary>
        /// Each edge is the min or max of the two coordinates, so the order of a and b doesn't
        /// matter.
        /// </summary>
        public static Rect BoundPoints(in Vector2 a, in Vector2 b)
            => FromEdges(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));

        /// <summary>
        /// The smallest rectangle holding both rectangles.
        /// </summary>
        public static Rect BoundRects(in Rect a, in Rect b)
            => FromEdges(MathF.Min(a.Left, b.Left), MathF.Min(a.Top, b.Top), MathF.Max(a.Right, b.Right), MathF.Max(a.Bottom, b.Bottom));

        /// <summary>
        /// Folds BoundRects over the sequence. The result is Zero when the sequence is empty, and
        /// the single rectangle unchanged when there is only one.
        /// </summary>
        public static Rect BoundRects(IEnumerable<Rect> rects)
        {
            Rect? result = null;
            foreach (var r in rects)
                result = result.HasValue ? BoundRects(result.Value, r) : r;
            return result ?? Zero;
        }

        /// <summary>
        /// Cast to IEnumerable for the same reason as the params BoundPoints.
        /// </summary>
        public static Rect BoundRects(params Rect[] rects) => BoundRects((IEnumerable<Rect>)rects);

        #endregion

        #region Contains

        public readonly bool Contains(in IShape s) => GeometryHelpers.Contains(this, s);

        /// <summary>
        /// Every comparison is inclusive, so a point on an edge or corner counts as inside.
        /// </summary>
        public readonly bool Contains(in Vector2 point)
            => point.X >= Left && point.X <= Right && point.Y >= Top && point.Y <= Bottom;

        public readonly bool Contains(float x, float y) => Contains(new Vector2(x, y));

        /// <summary>
        /// Also inclusive, so a rectangle contains itself and any rectangle touching its edges from
        /// inside.
        /// </summary>
        public readonly bool Contains(in Rect rect)
            => rect.Left >= Left && rect.Right <= Right && rect.Top >= Top && rect.Bottom <= Bottom;

        /// <summary>
        /// Tests the circle's bounding square against the edges. That square holds the circle, so
        /// fitting it is enough, and a circle touching an edge from inside still counts.
        /// </summary>
        public readonly bool Contains(in Circle circle)
            => circle.Center.X - circle.Radius >= Left && circle.Center.X + circle.Radius <= Right
            && circle.Center.Y - circle.Radius >= Top && circle.Center.Y + circle.Radius <= Bottom;

        /// <summary>
        /// A rectangle is convex, so both segment ends inside means the whole segment is inside.
        /// </summary>
        public readonly bool Contains(in Segment segment) => Contains(in segment.Point1) && Contains(in segment.Point2);
        /// <summary>
        /// Rays and lines have no end, so they never fit in a bounded rectangle.
        /// </summary>
        public readonly bool Contains(in Ray ray) => false;
        public readonly bool Contains(in Line line) => false;

        /// <summary>
        /// By convexity, the four corners inside put the whole rotated rectangle inside.
        /// </summary>
        public readonly bool Contains(in RotRect rr)
            => Contains(rr.Corner1) && Contains(rr.Corner2) && Contains(rr.Corner3) && Contains(rr.Corner4);

        /// <summary>
        /// The sector's bounding rectangle is tight, so holding it is holding the sector.
        /// </summary>
        public readonly bool Contains(in Sector sector) => Contains(sector.BoundingRect);

        /// <summary>
        /// As in the other shapes, the IShape forms go to GeometryHelpers. Each typed ContainedBy
        /// asks the other shape's Contains about this rectangle.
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
        /// A point holds only a zero-size rectangle located exactly on it.
        /// </summary>
        readonly bool IShapeMethods<Vector2>.ContainedBy(in Vector2 s) => Width == 0 && Height == 0 && Location == s;

        #endregion

        #region IntersectsWith

        public readonly bool IntersectsWith(in IShape s) => GeometryHelpers.IntersectsWith(this, s);
        public readonly bool IntersectsWith(in Vector2 point) => Contains(in point);

        /// <summary>
        /// True when the rectangles overlap or touch.
        /// </summary>
        public readonly bool IntersectsWith(in Rect rect)
            => rect.Left <= Right && Left <= rect.Right && rect.Top <= Bottom && Top <= rect.Bottom;

        /// <summary>
        /// Measures from the circle's center to its clamped point, and a distance equal to the
        /// radius counts. For Rect(0, 0, 10, 10) and a circle at (13, 14) with radius 5, the
        /// clamped point is (10, 10) and the squared distance is 25, so they meet.
        /// </summary>
        public readonly bool IntersectsWith(in Circle circle)
            => ClampPoint(in circle.Center).DistanceSquaredTo(in circle.Center) <= circle.Radius * circle.Radius;

        /// <summary>
        /// A segment, ray or line meets the rectangle when clipping leaves a non-empty span of t.
        /// The clipped ends are discarded.
        /// </summary>
        public readonly bool IntersectsWith(in Segment segment)
            => LinearMath.ClipToRect(in segment.Point1, in segment.Point2, Segment.TMin, Segment.TMax, in this, out _, out _);
        public readonly bool IntersectsWith(in Ray ray)
            => LinearMath.ClipToRect(in ray.Point1, in ray.Point2, Ray.TMin, Ray.TMax, in this, out _, out _);
        public readonly bool IntersectsWith(in Line line)
            => LinearMath.ClipToRect(in line.Point1, in line.Point2, Line.TMin, Line.TMax, in this, out _, out _);

        /// <summary>
        /// Rotated rectangles and sectors run their own test against this rectangle.
        /// </summary>
        public readonly bool IntersectsWith(in RotRect rr) => rr.IntersectsWith(in this);
        public readonly bool IntersectsWith(in Sector sector) => sector.IntersectsWith(in this);

        #endregion

        #region FindIntersection

        readonly IShape? IShapeMethods<IShape>.FindIntersection(in IShape s) => GeometryHelpers.FindIntersection(this, s);
        readonly IShape? IShapeMethods<Vector2>.FindIntersection(in Vector2 point) => Contains(in point) ? point : null;

        /// <summary>
        /// The overlap of the rectangles, or null when they do not meet.
        /// </summary>
        public readonly Rect? FindIntersection(in Rect rect)
        {
            // The overlap test comes first because the max and min edges below would otherwise
            // give a negative size. Touching rectangles pass it and yield a flat rectangle:
            // Rect(0, 0, 10, 10) and Rect(10, 0, 5, 5) give Rect(10, 0, 0, 5).
            if (!IntersectsWith(in rect)) return null;
            return FromEdges(MathF.Max(Left, rect.Left), MathF.Max(Top, rect.Top), MathF.Min(Right, rect.Right), MathF.Min(Bottom, rect.Bottom));
        }
        readonly IShape? IShapeMethods<Rect>.FindIntersection(in Rect rect) => FindIntersection(in rect);

        /// <summary>
        /// The part of the segment inside this rectangle, or null.
        /// </summary>
        public readonly Segment? FindIntersection(in Segment segment) => segment.FindIntersection(in this);
        readonly IShape? IShapeMethods<Segment>.FindIntersection(in Segment s) => FindIntersection(in s);
        /// <summary>
        /// Ray and line clipping are done by those types; this rectangle only forwards.
        /// </summary>
        public readonly Segment? FindIntersection(in Ray ray) => ray.FindIntersection(in this);
        readonly IShape? IShapeMethods<Ray>.FindIntersection(in Ray s) => FindIntersection(in s);
        public readonly Segment? FindIntersection(in Line line) => line.FindIntersection(in this);
        readonly IShape? IShapeMethods<Line>.FindIntersection(in Line s) => FindIntersection(in s);

        /// <summary>
        /// No shape is built for these pairs. They throw NotSupportedException instead of returning
        /// null.
        /// </summary>
        readonly IShape? IShapeMethods<Circle>.FindIntersection(in Circle s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<RotRect>.FindIntersection(in RotRect s) => throw new NotSupportedException();
        readonly IShape? IShapeMethods<Sector>.FindIntersection(in Sector s) => throw new NotSupportedException();

        #endregion

        #region Distances

        public readonly float DistanceTo(in IShape s) => GeometryHelpers.DistanceTo(this, s);
        public readonly float DistanceSquaredTo(in IShape s) => GeometryHelpers.DistanceSquaredTo(this, s);

        public readonly float DistanceTo(in Vector2 point) => MathF.Sqrt(DistanceSquaredTo(in point));
        /// <summary>
        /// Distance to the clamped point, which is zero for any point inside or on an edge.
        /// </summary>
        public readonly float DistanceSquaredTo(in Vector2 point) => ClampPoint(in point).DistanceSquaredTo(in point);

        public readonly float DistanceTo(in Rect rect) => MathF.Sqrt(DistanceSquaredTo(in rect));
        /// <summary>
        /// On each axis the gap is how far one span starts past the other's end, or 0 when the
        /// spans overlap. The two gaps then combine at a right angle. For Rect(0, 0, 10, 10) and
        /// Rect(13, 14, 5, 5), dx is 3, dy is 4, and the result is 25.
        /// </summary>
        public readonly float DistanceSquaredTo(in Rect rect)
        {
            var dx = MathF.Max(0, MathF.Max(rect.Left - Right, Left - rect.Right));
            var dy = MathF.Max(0, MathF.Max(rect.Top - Bottom, Top - rect.Bottom));
            return dx * dx + dy * dy;
        }

        public readonly float DistanceTo(in Segment s) => MathF.Sqrt(DistanceSquaredTo(in s));
        /// <summary>
        /// Segments, rays and lines are measured by LinearMath with each shape's own range for t.
        /// </summary>
        public readonly float DistanceSquaredTo(in Segment s) => LinearMath.DistanceSquaredToRect(in s.Point1, in s.Point2, Segment.TMin, Segment.TMax, in this);
        public readonly float DistanceTo(in Ray s) => MathF.Sqrt(DistanceSquaredTo(in s));
        public readonly float DistanceSquaredTo(in Ray s) => LinearMath.DistanceSquaredToRect(in s.Point1, in s.Point2, Ray.TMin, Ray.TMax, in this);
        public readonly float DistanceTo(in Line s) => MathF.Sqrt(DistanceSquaredTo(in s));
        public readonly float DistanceSquaredTo(in Line s) => LinearMath.DistanceSquaredToRect(in s.Point1, in s.Point2, Line.TMin, Line.TMax, in this);

        public readonly float DistanceTo(in Circle circle) => circle.DistanceTo(in this);
        public readonly float DistanceSquaredTo(in Circle circle) => circle.DistanceSquaredTo(in this);
        public readonly float DistanceTo(in RotRect rr) => rr.DistanceTo(in this);
        public readonly float DistanceSquaredTo(in RotRect rr) => rr.DistanceSquaredTo(in this);
        public readonly float DistanceTo(in Sector sector) => sector.DistanceTo(in this);
        public readonly float DistanceSquaredTo(in Sector sector) => sector.DistanceSquaredTo(in this);

        #endregion

        #region Sides and transforms

        /// <summary>
        /// The comparisons are strict: a rectangle whose right edge lies on x is not left of it.
        /// </summary>
        public readonly bool IsLeftOf(float x) => Right < x;
        public readonly bool IsRightOf(float x) => Left > x;
        public readonly bool IsAbove(float y) => Bottom < y;
        /// <summary>
        /// Y grows downward, so below means Top is greater than y.
        /// </summary>
        public readonly bool IsBelow(float y) => Top > y;

        /// <summary>
        /// This rectangle turned about a point, as a RotRect.
        /// </summary>
        public readonly RotRect RotateAround(in Vector2 point, float radians) => new RotRect(in this, in point, (Direction)radians);
        readonly IShape I2DShape.RotateAround(in Vector2 point, float radians) => RotateAround(in point, radians);

        /// <summary>
        /// Turns about (0, 0), so the rectangle's position changes along with its angle.
        /// </summary>
        public readonly RotRect RotateAroundOrigin(float radians) => RotateAround(Vector2.Zero, radians);
        readonly IShape I2DShape.RotateAroundOrigin(float radians) => RotateAroundOrigin(radians);

        /// <summary>
        /// This rectangle turned about its own center.
        /// </summary>
        public readonly RotRect RotateAroundCenter(float radians) => RotateAround(Center, radians);

        /// <summary>
        /// Offsets move only the location; the size is untouched.
        /// </summary>
        public static Rect operator +(in Rect r, in Vector2 offset) => new Rect(r.X + offset.X, r.Y + offset.Y, r.Width, r.Height);
        public static Rect operator -(in Rect r, in Vector2 offset) => new Rect(r.X - offset.X, r.Y - offset.Y, r.Width, r.Height);

        /// <summary>
        /// Scales the location and size together (a change of units).
        /// </summary>
        public static Rect operator *(in Rect r, float factor) => new Rect(r.X * factor, r.Y * factor, r.Width * factor, r.Height * factor);
        /// <summary>
        /// Each axis scales separately: location and size stretch by factor.X horizontally and by
        /// factor.Y vertically.
        /// </summary>
        public static Rect operator *(in Rect r, in Vector2 factor) => new Rect(r.X * factor.X, r.Y * factor.Y, r.Width * factor.X, r.Height * factor.Y);
        /// <summary>
        /// Divides all four fields, undoing a multiplication by the same value.
        /// </summary>
        public static Rect operator /(in Rect r, float divisor) => new Rect(r.X / divisor, r.Y / divisor, r.Width / divisor, r.Height / divisor);

        /// <summary>
        /// These conversions copy X, Y, Width and Height one to one.
        /// </summary>
        public static implicit operator Rect(in IntRect r) => new Rect(r.X, r.Y, r.Width, r.Height);
        public static implicit operator System.Drawing.RectangleF(in Rect r) => new System.Drawing.RectangleF(r.X, r.Y, r.Width, r.Height);
        public static implicit operator Rect(in System.Drawing.RectangleF r) => new Rect(r.X, r.Y, r.Width, r.Height);

        #endregion

        #region Equality, ordering, text

        /// <summary>
        /// float.Equals treats NaN as equal to NaN. Equals can therefore be true where operator ==,
        /// which uses float ==, is false.
        /// </summary>
        public readonly bool Equals(in Rect other) => X.Equals(other.X) && Y.Equals(other.Y) && Width.Equals(other.Width) && Height.Equals(other.Height);
        readonly bool IEquatable<Rect>.Equals(Rect other) => Equals(in other);
        public override readonly bool Equals(object? obj) => obj is Rect r && Equals(in r);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

        /// <summary>
        /// Orders by location, then size.
        /// </summary>
        public readonly int CompareTo(in Rect other)
        {
            var res = Location.CompareTo(other.Location);
            return res != 0 ? res : Size.CompareTo(other.Size);
        }
        readonly int IComparable<Rect>.CompareTo(Rect other) => CompareTo(in other);
        /// <summary>
        /// Unboxing a null or non-Rect argument throws, since the cast is not checked first.
        /// </summary>
        readonly int IComparable.CompareTo(object? obj) => CompareTo((Rect)obj!);

        public static bool operator ==(in Rect a, in Rect b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(in Rect a, in Rect b) => !(a == b);

        public override readonly string ToString() => $"{{X={X}, Y={Y}, Width={Width}, Height={Height}}}";
        public readonly string ToString(string format) => ToString(format, null);
        /// <summary>
        /// Each field is formatted on its own with the given format and provider.
        /// </summary>
        public readonly string ToString(string? format, IFormatProvider? provider)
            => $"{{X={X.ToString(format, provider)}, Y={Y.ToString(format, provider)}, Width={Width.ToString(format, provider)}, Height={Height.ToString(format, provider)}}}";

        #endregion
    }
}
