namespace Halfling.Geometry
{
    /// <summary>
    /// The relations a shape has with shapes of type T. Each shape implements this once for every
    /// shape type it knows; the IShape form dispatches on the runtime type (see GeometryHelpers).
    /// </summary>
    public interface IShapeMethods<T>
    {
        /// <summary>
        /// Whether this shape fully contains s.
        /// </summary>
        bool Contains(in T s);

        /// <summary>
        /// Whether s fully contains this shape.
        /// </summary>
        bool ContainedBy(in T s);

        /// <summary>
        /// Whether this shape and s share at least one point.
        /// </summary>
        bool IntersectsWith(in T s);

        /// <summary>
        /// The shape both share, or null when they do not meet.
        /// </summary>
        IShape? FindIntersection(in T s);

        /// <summary>
        /// The distance between the nearest points of the shapes; 0 when they meet.
        /// </summary>
        float DistanceTo(in T s);

        float DistanceSquaredTo(in T s);
    }
}
