using System;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// The fields of Sector and the containment tests of area shapes.
    /// </summary>
    public partial struct Sector
    {
        public static readonly Sector Zero;

        /// <summary>
        /// The circle the sector is cut from; its center is the sector's apex.
        /// </summary>
        [Serialize]
        public Circle Circle;

        /// <summary>
        /// The directions from the apex the sector covers.
        /// </summary>
        [Serialize]
        public Arc Arc;

        /// <summary>
        /// A circle is inside when it lies in the full circle, its center is in the sector, and it
        /// stays clear of both straight edges.
        /// </summary>
        public readonly bool Contains(in Circle circle)
        {
            if (!Circle.Contains(in circle)) return false;
            if (Arc.Width == Angle.ThreeSixty) return true;
            if (!Contains(in circle.Center)) return false;
            return NearSegment.DistanceTo(in circle.Center) >= circle.Radius
                && FarSegment.DistanceTo(in circle.Center) >= circle.Radius;
        }

        /// <summary>
        /// A rectangle is inside when its four edges are (this also holds for sectors wider than a
        /// half turn, which are not convex).
        /// </summary>
        public readonly bool Contains(in Rect rect)
            => Contains(rect.TopEdge) && Contains(rect.RightEdge) && Contains(rect.BottomEdge) && Contains(rect.LeftEdge);

        /// <summary>
        /// Another sector is inside when its straight edges are, and its arc lies within this
        /// sector's circle and directions.
        /// </summary>
        public readonly bool Contains(in Sector sector)
        {
            if (!Contains(sector.NearSegment) || !Contains(sector.FarSegment)) return false;
            if (!Circle.Contains(in sector)) return false;
            // The arc's middle point stands for the arc between the two contained edges.
            return Contains(sector.Circle.FindPointAtDirection(sector.Arc.Center));
        }

        readonly bool IShapeMethods<Vector2>.ContainedBy(in Vector2 point) => Circle.Radius <= 0 && Circle.Center == point;
    }
}
