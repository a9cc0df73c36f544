using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static Halfling.Sys;

namespace Halfling.Geometry
{
    /// <summary>
    /// Represents a circular sector (like a circle slice).
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct Sector : ISector<Sector>
    {
        /// <summary>
        /// Arc width as a share of a full turn. A width of π/2 gives 0.25, so with radius 2 the
        /// Area is π·4·0.25 = π.
        /// </summary>
        public readonly float CircleFraction
        => Arc.Width.Radians / Mathx.TwoPi;
        
        public readonly float Area
        => Circle.Area * CircleFraction;

        public readonly float ArcLength
        => Circle.Perimeter * CircleFraction;

        /// <summary>
        /// Arc length plus both straight edges. A quarter sector of radius 2 gives π + 4.
        /// </summary>
        public readonly float Perimeter
        => ArcLength + Circle.Radius * 2;
        

        /// <summary>
        /// The bounding rectangle.
        /// </summary>
        public readonly Rect BoundingRect
        => Rect.BoundPoints(GetBoundingPoints());

        /// <summary>
        /// This is the middle of the bounding rectangle, not Circle.Center. For a sector,
        /// Circle.Center is the apex, not the middle.
        /// </summary>
        readonly Vector2 IBounded2DShape.Center
        => BoundingRect.Center;

        /// <summary>
        /// Gets the segment on the near edge of the sector.
        /// </summary>
        public readonly Segment NearSegment
        => new(in Circle.Center, Circle.FindPointAtDirection(Arc.NearEdge));

        /// <summary>
        /// Gets the segment on the far edge of the sector.
        /// </summary>
        public readonly Segment FarSegment
        => new(in Circle.Center, Circle.FindPointAtDirection(Arc.FarEdge));

        static Sector()
        {
            // Zero has radius 0 and width 0, so its CircleFraction, Area, ArcLength and Perimeter
            // are all 0.
            Zero = new Sector(in Vector2.Zero, 0, Direction.Zero, Angle.Zero);
        }

        /// <summary>
        /// Constructor with parameters.
        /// </summary>
        /// <param name="circle">The circle the sector is cut from.</param>
        /// <param name="arc">The arc spanned by the sector.</param>
        [MethodImpl(Inline)]
        public Sector(in Circle circle, in Arc arc)
        {
            Circle = circle;
            Arc = arc;
        }

        /// <summary>
        /// Constructor with parameters.
        /// </summary>
        /// <param name="center">Origin position.</param>
        /// <param name="radius">Radius.</param>
        /// <param name="nearEdge">Direction of the near edge of the sector.</param>
        /// <param name="width">The width of the sector.</param>
        [MethodImpl(Inline)]
        public Sector(in Vector2 center, float radius, Direction nearEdge, Angle width)
        {
            Circle = new(in center, radius);
            Arc = new(nearEdge, width);
        }

        /// <summary>
        /// Constructor with parameters.
        /// </summary>
        /// <param name="x">Origin x.</param>
        /// <param name="y">Origin y.</param>
        /// <param name="radius">Radius.</param>
        /// <param name="nearEdge">Direction of the near edge of the sector.</param>
        /// <param name="width">The width of the sector.</param>
        [MethodImpl(Inline)]
        public Sector(float x, float y, float radius, Direction nearEdge, Angle width)
        {
            Circle = new(x, y, radius);
            Arc = new(nearEdge, width);
        }

        /// <summary>
        /// Returns whether object is a sector equal to this instance.
        /// </summary>
        public override readonly bool Equals(object obj)
        {
            // Null or any other type is simply not equal.
            if (obj is Sector sec)
                return Equals(in sec);
            return false;
        }

        /// <summary>
        /// Equality test.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly bool Equals(in Sector sector)
        {
            return Circle.Equals(in sector.Circle)
                && Arc.Equals(in sector.Arc);
        }
        bool IEquatable<Sector>.Equals(Sector other)
        {
            return Equals(in other);
        }

        readonly int IComparable.CompareTo(object obj)
        {
            // The cast throws InvalidCastException for a boxed non-Sector and
            // NullReferenceException for null.
            var other = (Sector)obj;
            return this.CompareTo(in other);
        }


        /// <summary>
        /// CompareTo sort.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly int CompareTo(in Sector sector)
        {
            // We could work out circle containment but that is harder (and not strictly more correct) than just sorting by circle.
            var res = Circle.CompareTo(in sector.Circle);
            // Circle decides the order first, and the arc only breaks ties. A result of 0
            // therefore needs both parts to compare 0, which the ordered distance methods rely on.
            if (res == 0)
                return Arc.CompareTo(in sector.Arc);
            return res;
        }
        int IComparable<Sector>.CompareTo(Sector other)
        {
            return CompareTo(in other);
        }

        /// <summary>
        /// Hash code function.
        /// </summary>
        [MethodImpl(Inline)]
        public override readonly int GetHashCode()
        {
            unchecked
            {
                var hash = 17;
                // The constant multipliers are combined unchecked, so overflow wraps instead of
                // throwing. Circle and Arc must both stay in the hash, because Equals compares
                // both.
                hash = hash * 23 + Circle.GetHashCode();
                hash = hash * 23 + Arc.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Returns a copy of this sector with its center rotated around a point.
        /// Negative radians for clockwise.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly Sector RotateAround(in Vector2 point, float radians)
        {
            var circ = Circle.RotateAround(in point, radians);
            // The arc turns by the same radians as the center, so the slice keeps facing the same
            // way relative to the pivot.
            var arc = Arc.Rotate(radians);
            return new(in circ, in arc);
        }
        readonly IShape I2DShape.RotateAround(in Vector2 point, float radians)
            => RotateAround(in point, radians);

        /// <summary>
        /// Returns a copy of this sector with its center rotated around the origin.
        /// Negative radians for clockwise.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly Sector RotateAroundOrigin(float radians)
        {
            var circ = Circle.RotateAroundOrigin(radians);
            // The same rule as RotateAround, with the origin as the pivot.
            var arc = Arc.Rotate(radians);
            return new(in circ, in arc);
        }
        readonly IShape I2DShape.RotateAroundOrigin(float radians)
            => RotateAroundOrigin(radians);

        /// <summary>
        /// Returns whether this shape fully contains the specified shape.
        /// </summary>
        public readonly bool Contains(in IShape s)
            => GeometryHelpers.Contains(this, s);

        /// <summary>
        /// Returns whether the sector contains the specified point.
        /// </summary>
        public readonly bool Contains(in Vector2 point)
        {
            if (!Circle.Contains(in point)) return false;
            // A full-width arc covers every direction, so only the circle test matters.
            return Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in point));
        }

        /// <summary>
        /// Returns whether the sector contains the specified segment.
        /// </summary>
        public readonly bool Contains(in Segment segment)
        {
            // The segment must lie inside the full circle before the arc is considered.
            if (!Circle.Contains(in segment)) return false;

            if (Arc.Width == Angle.ThreeSixty)
                return true;

            if (Arc.Contains(Circle.Center.DirectionTo(in segment.Point1))
                && Arc.Contains(Circle.Center.DirectionTo(in segment.Point2)))
            {
                // At 180 degrees or wider the sector is not convex, so a segment whose two ends
                // are both inside can still cross the uncovered wedge at the apex. The point of
                // the segment must therefore not cross either straight edge as well. Narrower
                // sectors are convex, so the two endpoint checks are enough.
                if (Arc.Width >= Angle.OneEighty)
                {
                    return !segment.IntersectsWith(NearSegment, false, false, false, false)
                        && !segment.IntersectsWith(FarSegment, false, false, false, false);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the sector contains the specified rotated rectangle.
        /// </summary>
        public readonly bool Contains(in RotRect rr)
        {
            // With zero rotation the rotate step is skipped and the rectangle is tested as it
            // stands.
            if (rr.Rotation == Direction.Zero)
            {
                return Contains(in rr.Rect);
            }
            else
            {
                // The sector is turned about the rectangle's location by the opposite of its
                // rotation. In that frame the rectangle is axis-aligned, and the plain Rect test
                // applies.
                return RotateAround(in rr.Location, -rr.Rotation).Contains(in rr.Rect);
            }
        }

        // Overloads just to prevent ambiguous matches.
        readonly bool IShapeMethods<Line>.Contains(in Line s) => false;
        /// <summary>
        /// A ray, like a line, has no end, and a bounded sector can never hold all of it. Both
        /// overloads return false.
        /// </summary>
        readonly bool IShapeMethods<Ray>.Contains(in Ray s) => false;

        /// <summary>
        /// Returns whether this shape is fully contained by the specified shape.
        /// </summary>
        readonly bool IShapeMethods<IShape>.ContainedBy(in IShape s)
            => GeometryHelpers.ContainedBy(this, s);

        /// <summary>
        /// Returns whether this shape is fully contained by the specified circle.
        /// </summary>
        readonly bool IShapeMethods<Circle>.ContainedBy(in Circle circle)
            => circle.Contains(in this);

        /// <summary>
        /// Returns whether this shape is fully contained by the specified line.
        /// </summary>
        readonly bool IShapeMethods<Line>.ContainedBy(in Line line)
            => line.Contains(in this);

        /// <summary>
        /// Returns whether this shape is fully contained by the specified ray.
        /// </summary>
        readonly bool IShapeMethods<Ray>.ContainedBy(in Ray ray)
            => ray.Contains(in this);

        /// <summary>
        /// Returns whether this shape is fully contained by the specified rectangle.
        /// </summary>
        readonly bool IShapeMethods<Rect>.ContainedBy(in Rect rect)
            => rect.Contains(in this);

        /// <summary>
        /// Returns whether this shape is fully contained by the specified rotated rectangle.
        /// </summary>
        readonly bool IShapeMethods<RotRect>.ContainedBy(in RotRect rr)
            => rr.Contains(in this);

        /// <summary>
        /// Returns whether this shape is fully contained by the specified sector.
        /// </summary>
        readonly bool IShapeMethods<Sector>.ContainedBy(in Sector sector)
            => sector.Contains(in this);

        /// <summary>
        /// Returns whether this shape is fully contained by the specified segment.
        /// </summary>
        readonly bool IShapeMethods<Segment>.ContainedBy(in Segment segment)
            => segment.Contains(in this);


        /// <summary>
        /// Returns whether this shape intersects the specified shape.
        /// </summary>
        public readonly bool IntersectsWith(in IShape s)
            => GeometryHelpers.IntersectsWith(this, s);

        
        /// <summary>
        /// Returns whether this shape intersects the specified segment.
        /// </summary>
        public readonly bool IntersectsWith(in Segment segment)
        {
            if (!Circle.IntersectsWith(in segment)) return false;

            if (Arc.Width == Angle.ThreeSixty)
                return true;

            // The segment point nearest the center stands for the whole segment. If its direction
            // is outside the arc, the segment can still enter through one of the straight edges,
            // so both edges are tested before returning false.
            if (!Arc.Contains(Circle.Center.DirectionTo(segment.FindClosestPoint(Circle.Center))))
            {
                if (!segment.IntersectsWith(NearSegment, false, false, false, false)
                    && !segment.IntersectsWith(FarSegment, false, false, false, false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns whether this shape intersects the specified ray.
        /// </summary>
        public readonly bool IntersectsWith(in Ray ray)
        {
            if (!Circle.IntersectsWith(in ray)) return false;

            if (Arc.Width == Angle.ThreeSixty)
                return true;

            // The same test as for segments, using the point of the ray nearest the center.
            if (!Arc.Contains(Circle.Center.DirectionTo(ray.FindClosestPoint(Circle.Center))))
            {
                if (!ray.IntersectsWith(NearSegment, false, false, false)
                    && !ray.IntersectsWith(FarSegment, false, false, false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns whether this shape intersects the specified line.
        /// </summary>
        public readonly bool IntersectsWith(in Line line)
        {
            if (!Circle.IntersectsWith(in line)) return false;

            if (Arc.Width == Angle.ThreeSixty)
                return true;

            // A line's direction from the center stands in for its nearest point.
            if (!Arc.Contains(Circle.Center.DirectionTo(in line)))
            {
                if (!line.IntersectsWith(NearSegment, startInclusive: false, endInclusive: false)
                    && !line.IntersectsWith(FarSegment, startInclusive: false, endInclusive: false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns whether this shape intersects the specified circle.
        /// </summary>
        public readonly bool IntersectsWith(in Circle circle)
        {
            if (!Circle.IntersectsWith(in circle)) return false;

            if (Arc.Width == Angle.ThreeSixty)
                return true;

            // If the other circle's center lies in the arc's directions and the circles overlap,
            // the shapes meet. Otherwise the other circle must cross one of the straight edges.
            if (!Arc.Contains(Circle.Center.DirectionTo(in circle.Center)))
            {
                if (!circle.IntersectsWith(NearSegment)
                    && !circle.IntersectsWith(FarSegment))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns whether this shape intersects the specified sector.
        /// </summary>
        public readonly bool IntersectsWith(in Sector sector)
        {
            // The other sector is tested against our whole circle first. If even that misses, no
            // part of our slice can hit it.
            if (!sector.IntersectsWith(Circle)) return false;

            if (Arc.Width == Angle.ThreeSixty)
                return true;

            // Our center is clamped into the other sector. If that nearest point lies in our arc's
            // directions, the two shapes already share area. Otherwise they can only meet across
            // our straight edges.
            if (!Arc.Contains(Circle.Center.DirectionTo(sector.ClampPoint(Circle.Center))))
            {
                if (!sector.IntersectsWith(NearSegment)
                    && !sector.IntersectsWith(FarSegment))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns whether this shape intersects the specified rectangle.
        /// </summary>
        public readonly bool IntersectsWith(in Rect rect)
        {
            // The rectangle must first reach our full circle.
            if (!rect.IntersectsWith(Circle)) return false;

            if (Arc.Width == Angle.ThreeSixty)
                return true;

            // Our center is clamped into the rectangle, and the direction of that nearest point
            // decides whether the arc faces it.
            if (!Arc.Contains(Circle.Center.DirectionTo(rect.ClampPoint(Circle.Center))))
            {
                if (!rect.IntersectsWith(NearSegment)
                    && !rect.IntersectsWith(FarSegment))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns whether this shape intersects the specified rotated rectangle.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly bool IntersectsWith(in RotRect rr)
            => rr.IntersectsWith(in this);

        /// <summary>
        /// Returns whether this shape intersects the specified point.
        /// </summary>
        readonly bool IShapeMethods<Vector2>.IntersectsWith(in Vector2 s)
            => Contains(in s);

        /// <summary>
        /// Returns a shape that represents the intersection between this shape and the specified shape.
        /// </summary>
        readonly IShape IShapeMethods<IShape>.FindIntersection(in IShape s)
            => GeometryHelpers.FindIntersection(this, s);

        /// <summary>
        /// Returns a shape that represents the intersection between this shape and the specified point.
        /// </summary>
        readonly IShape IShapeMethods<Vector2>.FindIntersection(in Vector2 point)
        {
            // The point itself is the intersection. Null means no overlap, and callers must check
            // for it.
            if (Contains(in point)) return point;
            return null;
        }


        /// <summary>
        /// Gets the distance between the shapes.
        /// </summary>
        public readonly float DistanceTo(in IShape s)
            => GeometryHelpers.DistanceTo(this, s);

        /// <summary>
        /// Gets the distance squared between the shapes.
        /// </summary>
        public readonly float DistanceSquaredTo(in IShape s)
            => GeometryHelpers.DistanceSquaredTo(this, s);

        /// <summary>
        /// Gets the distance between this sector and the point.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceTo(in Vector2 point)
        {
            // Within the arc's directions the rounded side is nearest, so the circle's distance is
            // the sector's distance. For an apex at (0,0), radius 1 and a point at (3,0) inside
            // the arc, the result is the circle's distance, 2.
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in point)))
            {
                return Circle.DistanceTo(in point);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceTo(in point), FarSegment.DistanceTo(in point));
            }
        }

        /// <summary>
        /// Gets the distance squared between this sector and the point.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceSquaredTo(in Vector2 point)
        {
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in point)))
            {
                return Circle.DistanceSquaredTo(in point);
            }
            else
            {
                return Mathx.Min(NearSegment.DistanceSquaredTo(in point), FarSegment.DistanceSquaredTo(in point));
            }
        }

        /// <summary>
        /// Gets the distance between this sector and the segment.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceTo(in Segment seg)
        {
            // The point of the segment nearest the center decides which side of the sector faces
            // the segment.
            var pt = seg.FindClosestPoint(Circle.Center);
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in pt)))
            {
                return Circle.DistanceTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceTo(in seg), FarSegment.DistanceTo(in seg));
            }
        }

        /// <summary>
        /// Gets the distance squared between this sector and the segment.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceSquaredTo(in Segment seg)
        {
            var pt = seg.FindClosestPoint(Circle.Center);
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in pt)))
            {
                return Circle.DistanceSquaredTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceSquaredTo(in seg), FarSegment.DistanceSquaredTo(in seg));
            }
        }

        /// <summary>
        /// Gets the distance between this sector and the ray.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceTo(in Ray ray)
        {
            var pt = ray.FindClosestPoint(Circle.Center);
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in pt)))
            {
                return Circle.DistanceTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceTo(in ray), FarSegment.DistanceTo(in ray));
            }
        }

        /// <summary>
        /// Gets the distance squared between this sector and the ray.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceSquaredTo(in Ray ray)
        {
            var pt = ray.FindClosestPoint(Circle.Center);
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in pt)))
            {
                return Circle.DistanceSquaredTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceSquaredTo(in ray), FarSegment.DistanceSquaredTo(in ray));
            }
        }

        /// <summary>
        /// Gets the distance between this sector and the line.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceTo(in Line line)
        {
            var pt = line.FindClosestPoint(Circle.Center);
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in pt)))
            {
                return Circle.DistanceTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceTo(in line), FarSegment.DistanceTo(in line));
            }
        }

        /// <summary>
        /// Gets the distance squared between this sector and the line.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceSquaredTo(in Line line)
        {
            var pt = line.FindClosestPoint(Circle.Center);
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in pt)))
            {
                return Circle.DistanceSquaredTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceSquaredTo(in line), FarSegment.DistanceSquaredTo(in line));
            }
        }

        /// <summary>
        /// Gets the distance between this sector and the shape.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceTo(in Circle circle)
        {
            
            // Only the other circle's center direction chooses between the rounded side and the
            // edges.
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in circle.Center)))
            {
                return Circle.DistanceTo(in circle);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceTo(in circle), FarSegment.DistanceTo(in circle));
            }
        }

        /// <summary>
        /// Gets the distance squared between this sector and the shape.
        /// Returns 0 if they are intersecting.
        /// </summary>
        public readonly float DistanceSquaredTo(in Circle circle)
        {
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in circle.Center)))
            {
                return Circle.DistanceSquaredTo(in circle);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(NearSegment.DistanceSquaredTo(in circle), FarSegment.DistanceSquaredTo(in circle));
            }
        }

        /// <summary>
        /// Distance from s1 to s2, where the point of s1 nearest s2's center stands in for s1. If
        /// that point lies within s2's arc, the distance to s2's circle applies. Otherwise only
        /// s2's two edge segments can be nearest. The caller fixes the argument order.
        /// </summary>
        internal static float OrderedDistance(in Sector s1, in Sector s2)
        {
            // The nearest point of s1 to s2's center approximates where the two sectors come
            // closest.
            var pt = s1.ClampPoint(in s2.Circle.Center);
            if (s2.Arc.Width == Angle.ThreeSixty || s2.Arc.Contains(s2.Circle.Center.DirectionTo(in pt)))
            {
                return s2.Circle.DistanceTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(s1.DistanceTo(s2.NearSegment), s1.DistanceTo(s2.FarSegment));
            }
        }

        /// <summary>
        /// Gets the distance between this sector and the specified sector.
        /// Returns 0 if they are intersecting.
        /// </summary>
        /// <param name="sector">The other sector.</param>
        public readonly float DistanceTo(in Sector sector)
        {
            // The pair is ordered by CompareTo, so a.DistanceTo(b) and b.DistanceTo(a) run the
            // same arithmetic and return the same float. Equal sectors compare 0 and take the
            // first branch.
            if (CompareTo(in sector) <= 0)
                return OrderedDistance(in this, in sector);
            else
                return OrderedDistance(in sector, in this);
        }

        /// <summary>
        /// Mirrors OrderedDistance and returns squared values. Keep the two in step.
        /// </summary>
        internal static float OrderedDistanceSquared(in Sector s1, in Sector s2)
        {
            var pt = s1.ClampPoint(in s2.Circle.Center);
            if (s2.Arc.Width == Angle.ThreeSixty || s2.Arc.Contains(s2.Circle.Center.DirectionTo(in pt)))
            {
                return s2.Circle.DistanceSquaredTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(s1.DistanceSquaredTo(s2.NearSegment), s1.DistanceSquaredTo(s2.FarSegment));
            }
        }

        /// <summary>
        /// Gets the distance squared between this sector and the specified sector.
        /// Returns 0 if they are intersecting.
        /// </summary>
        /// <param name="sector">The other sector.</param>
        public readonly float DistanceSquaredTo(in Sector sector)
        {
            // The same ordering as DistanceTo, so the squared distance is also symmetric.
            if (CompareTo(in sector) <= 0)
                return OrderedDistanceSquared(in this, in sector);
            else
                return OrderedDistanceSquared(in sector, in this);
        }

        /// <summary>
        /// Gets the distance between this sector and the specified rectangle.
        /// Returns 0 if they are intersecting.
        /// </summary>
        /// <param name="rect">The rectangle.</param>
        public readonly float DistanceTo(in Rect rect)
        {
            // The point of the rectangle nearest our center decides whether the arc faces the
            // rectangle.
            var pt = rect.ClampPoint(Circle.Center);
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in pt)))
            {
                return Circle.DistanceTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(rect.DistanceTo(NearSegment), rect.DistanceTo(FarSegment));
            }
        }

        /// <summary>
        /// Gets the distance squared between this sector and the specified rectangle.
        /// Returns 0 if they are intersecting.
        /// </summary>
        /// <param name="rect">The rectangle.</param>
        public readonly float DistanceSquaredTo(in Rect rect)
        {
            var pt = rect.ClampPoint(Circle.Center);
            if (Arc.Width == Angle.ThreeSixty || Arc.Contains(Circle.Center.DirectionTo(in pt)))
            {
                return Circle.DistanceSquaredTo(in pt);
            }
            else
            {
                // Since our sector is an Arc and a Circle, the closest point must either be on the near or far segment.
                return Mathx.Min(rect.DistanceSquaredTo(NearSegment), rect.DistanceSquaredTo(FarSegment));
            }
        }

        /// <summary>
        /// Gets the distance between this sector and the specified rotated rectangle.
        /// Returns 0 if they are intersecting.
        /// </summary>
        /// <param name="rr">The rotated rectangle.</param>
        [MethodImpl(Inline)]
        public readonly float DistanceTo(in RotRect rr)
            => rr.DistanceTo(in this);

        /// <summary>
        /// Gets the distance squared between this sector and the specified rotated rectangle.
        /// Returns 0 if they are intersecting.
        /// </summary>
        /// <param name="rr">The rotated rectangle.</param>
        [MethodImpl(Inline)]
        public readonly float DistanceSquaredTo(in RotRect rr)
            => rr.DistanceSquaredTo(in this);

        /// <summary>
        /// Returns whether this shape is fully left-of the specified x position.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly bool IsLeftOf(float x)
            => GetBoundingPoints().All(p => p.IsLeftOf(x));

        /// <summary>
        /// Returns whether this shape is fully right-of the specified x position.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly bool IsRightOf(float x)
            => GetBoundingPoints().All(p => p.IsRightOf(x));

        /// <summary>
        /// Returns whether this shape is fully above the specified y position.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly bool IsAbove(float y)
            => GetBoundingPoints().All(p => p.IsAbove(y));

        /// <summary>
        /// Returns whether this shape is fully below the specified y position.
        /// </summary>
        [MethodImpl(Inline)]
        public readonly bool IsBelow(float y)
            => GetBoundingPoints().All(p => p.IsBelow(y));

        /// <summary>
        /// Returns the point within this shape nearest to the specified point.
        /// (Or the point on the boundary if it is outside of the shape).
        /// </summary>
        [MethodImpl(Inline)]
        public readonly Vector2 ClampPoint(in Vector2 point)
        {
            // Points in the arc's directions only need clamping to the circle. Points outside it
            // are clamped to the nearer straight edge.
            if (Arc.Contains(Circle.Center.DirectionTo(in point))) return Circle.ClampPoint(in point);

            var n = NearSegment.FindClosestPoint(in point);
            var f = FarSegment.FindClosestPoint(in point);
            var dn = point.DistanceSquaredTo(in n);
            var df = point.DistanceSquaredTo(in f);

            // On a tie the near edge wins, so the result is repeatable.
            return dn <= df ? n : f;
        }

        /// <summary>
        /// Returns a string in the form: {Circle={Circle}, Arc={Arc}}
        /// </summary>
        public override readonly string ToString()
        {
            // The doubled braces print literal braces around the two fields.
            return $"{{Circle={Circle.ToString()}, Arc={Arc.ToString()}}}";
        }

        /// <summary>
        /// Returns the string representation using the specified number format.
        /// </summary>
        /// <param name="format">The number format.</param>
        public readonly string ToString(string format)
        {
            return $"{{Circle={Circle.ToString(format)}, Arc={Arc.ToString(format)}}}";
        }

        /// <summary>
        /// Returns the string representation using the specified format provider.
        /// </summary>
        /// <param name="provider">The format provider.</param>
        public readonly string ToString(IFormatProvider provider)
        {
            return $"{{Circle={Circle.ToString(provider)}, Arc={Arc.ToString(provider)}}}";
        }

        /// <summary>
        /// Returns the string representation using the specified format and format provider.
        /// </summary>
        /// <param name="format">The number format.</param>
        /// <param name="provider">The format provider.</param>
        public readonly string ToString(string format, IFormatProvider provider)
        {
            return $"{{Circle={Circle.ToString(format, provider)}, Arc={Arc.ToString(format, provider)}}}";
        }


        // Overloads just to prevent ambiguous matches.
        readonly IShape IShapeMethods<Circle>.FindIntersection(in Circle s)
            => throw new NotSupportedException();
        readonly IShape IShapeMethods<Line>.FindIntersection(in Line s)
            => throw new NotSupportedException();
        readonly IShape IShapeMethods<Ray>.FindIntersection(in Ray s)
            => throw new NotSupportedException();
        readonly IShape IShapeMethods<Rect>.FindIntersection(in Rect s)
            => throw new NotSupportedException();
        readonly IShape IShapeMethods<RotRect>.FindIntersection(in RotRect s)
            => throw new NotSupportedException();
        readonly IShape IShapeMethods<Sector>.FindIntersection(in Sector s)
            => throw new NotSupportedException();
        readonly IShape IShapeMethods<Segment>.FindIntersection(in Segment s)
            => throw new NotSupportedException();


        /// <summary>
        /// Linear interpolates between sectors.
        /// </summary>
        /// <param name="from">The start sector.</param>
        /// <param name="to">The end sector.</param>
        /// <param name="t">The interpolation amount.</param>
        public static Sector Lerp(in Sector from, in Sector to, float t)
        {
            // Circle and arc are interpolated on their own, so center, radius, edge direction and
            // width each move by the same t.
            var circ = Circle.Lerp(in from.Circle, in to.Circle, t);
            var arc = Arc.Lerp(in from.Arc, in to.Arc, t);
            return new Sector(in circ, in arc);
        }

        /// <summary>
        /// Similar to linear interpolation except ease-in, with a quadratic curve.
        /// </summary>
        /// <param name="from">The start sector.</param>
        /// <param name="to">The end sector.</param>
        /// <param name="t">The interpolation amount.</param>
        public static Sector EaseIn(in Sector from, in Sector to, float t)
        {
            // The same split as Lerp, with each part eased by its own type.
            var circ = Circle.EaseIn(in from.Circle, in to.Circle, t);
            var arc = Arc.EaseIn(in from.Arc, in to.Arc, t);
            return new Sector(in circ, in arc);
        }

        /// <summary>
        /// Similar to linear interpolation except ease-out.
        /// </summary>
        /// <param name="from">The start sector.</param>
        /// <param name="to">The end sector.</param>
        /// <param name="t">The interpolation amount.</param>
        public static Sector EaseOut(in Sector from, in Sector to, float t)
        {
            var circ = Circle.EaseOut(in from.Circle, in to.Circle, t);
            var arc = Arc.EaseOut(in from.Arc, in to.Arc, t);
            return new Sector(in circ, in arc);
        }

        /// <summary>
        /// Similar to linear interpolation except ease-in and ease-out.
        /// </summary>
        /// <param name="from">The start sector.</param>
        /// <param name="to">The end sector.</param>
        /// <param name="t">The interpolation amount.</param>
        public static Sector EaseInOut(in Sector from, in Sector to, float t)
        {
            var circ = Circle.EaseInOut(in from.Circle, in to.Circle, t);
            var arc = Arc.EaseInOut(in from.Arc, in to.Arc, t);
            return new Sector(in circ, in arc);
        }

        /// <summary>
        /// Every extreme of the sector in x or y is one of these points: the apex, the two edge
        /// endpoints, or a cardinal point of the circle that the arc covers. Bounds and the
        /// IsLeftOf/IsAbove family depend on this. For a quarter sector at (0,0) with radius 2
        /// covering only Right, the points are the apex, both edge ends and (2,0).
        /// </summary>
        readonly IEnumerable<Vector2> GetBoundingPoints()
        {
            var orig = Circle.Center;
            var r = Circle.Radius;
            yield return orig;
            yield return Circle.FindPointAtDirection(Arc.NearEdge);
            yield return Circle.FindPointAtDirection(Arc.FarEdge);
            if (Arc.Contains(Direction.Left))
                yield return new Vector2(orig.X - r, orig.Y);
            // Up pairs with Y minus radius and Down with Y plus radius, so y grows downward here.
            // Changing this pairing would shift the bounding rectangle to the wrong side.
            if (Arc.Contains(Direction.Up))
                yield return new Vector2(orig.X, orig.Y - r);
            if (Arc.Contains(Direction.Right))
                yield return new Vector2(orig.X + r, orig.Y);
            if (Arc.Contains(Direction.Down))
                yield return new Vector2(orig.X, orig.Y + r);
        }
        #region Interface forwarding

        /// <summary>
        /// These explicit implementations route interface calls to the typed overloads above, so
        /// both entry points give the same results.
        /// </summary>
        bool IShapeMethods<IShape>.Contains(in IShape s)                => Contains(in s);
        bool IShapeMethods<IShape>.IntersectsWith(in IShape s)          => IntersectsWith(in s);
        float IShapeMethods<IShape>.DistanceTo(in IShape s)             => DistanceTo(in s);
        float IShapeMethods<IShape>.DistanceSquaredTo(in IShape s)      => DistanceSquaredTo(in s);

        bool IShapeMethods<Circle>.Contains(in Circle s)                => Contains(in s);
        bool IShapeMethods<Circle>.IntersectsWith(in Circle s)          => IntersectsWith(in s);
        float IShapeMethods<Circle>.DistanceTo(in Circle s)             => DistanceTo(in s);
        float IShapeMethods<Circle>.DistanceSquaredTo(in Circle s)      => DistanceSquaredTo(in s);

        bool IShapeMethods<Line>.IntersectsWith(in Line s)              => IntersectsWith(in s);
        float IShapeMethods<Line>.DistanceTo(in Line s)                 => DistanceTo(in s);
        float IShapeMethods<Line>.DistanceSquaredTo(in Line s)          => DistanceSquaredTo(in s);

        bool IShapeMethods<Ray>.IntersectsWith(in Ray s)                => IntersectsWith(in s);
        float IShapeMethods<Ray>.DistanceTo(in Ray s)                   => DistanceTo(in s);
        float IShapeMethods<Ray>.DistanceSquaredTo(in Ray s)            => DistanceSquaredTo(in s);

        bool IShapeMethods<Rect>.Contains(in Rect s)                    => Contains(in s);
        bool IShapeMethods<Rect>.IntersectsWith(in Rect s)              => IntersectsWith(in s);
        float IShapeMethods<Rect>.DistanceTo(in Rect s)                 => DistanceTo(in s);
        float IShapeMethods<Rect>.DistanceSquaredTo(in Rect s)          => DistanceSquaredTo(in s);

        bool IShapeMethods<RotRect>.Contains(in RotRect s)              => Contains(in s);
        bool IShapeMethods<RotRect>.IntersectsWith(in RotRect s)        => IntersectsWith(in s);
        float IShapeMethods<RotRect>.DistanceTo(in RotRect s)           => DistanceTo(in s);
        float IShapeMethods<RotRect>.DistanceSquaredTo(in RotRect s)    => DistanceSquaredTo(in s);

        bool IShapeMethods<Sector>.Contains(in Sector s)                => Contains(in s);
        bool IShapeMethods<Sector>.IntersectsWith(in Sector s)          => IntersectsWith(in s);
        float IShapeMethods<Sector>.DistanceTo(in Sector s)             => DistanceTo(in s);
        float IShapeMethods<Sector>.DistanceSquaredTo(in Sector s)      => DistanceSquaredTo(in s);

        bool IShapeMethods<Segment>.Contains(in Segment s)              => Contains(in s);
        bool IShapeMethods<Segment>.IntersectsWith(in Segment s)        => IntersectsWith(in s);
        float IShapeMethods<Segment>.DistanceTo(in Segment s)           => DistanceTo(in s);
        float IShapeMethods<Segment>.DistanceSquaredTo(in Segment s)    => DistanceSquaredTo(in s);

        bool IShapeMethods<Vector2>.Contains(in Vector2 s)              => Contains(in s);
        float IShapeMethods<Vector2>.DistanceTo(in Vector2 s)           => DistanceTo(in s);
        float IShapeMethods<Vector2>.DistanceSquaredTo(in Vector2 s)    => DistanceSquaredTo(in s);

        #endregion
    }
}
