namespace Halfling.Geometry
{
    /// <summary>
    /// A 2D shape with a finite extent.
    /// </summary>
    public interface IBounded2DShape : I2DShape
    {
        /// <summary>
        /// The smallest axis-aligned rectangle holding the shape.
        /// </summary>
        Rect BoundingRect { get; }

        /// <summary>
        /// The middle of the shape.
        /// </summary>
        Vector2 Center { get; }
    }
}
