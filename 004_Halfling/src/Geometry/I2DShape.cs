namespace Halfling.Geometry
{
    /// <summary>
    /// A shape in the plane. Y grows downward: "above" means a smaller Y.
    /// </summary>
    public interface I2DShape : IShape,
        IShapeMethods<Circle>, IShapeMethods<Line>, IShapeMethods<Ray>, IShapeMethods<Rect>,
        IShapeMethods<RotRect>, IShapeMethods<Sector>, IShapeMethods<Segment>, IShapeMethods<Vector2>
    {
        /// <summary>
        /// Whether the whole shape lies left of (below) the vertical line at x.
        /// </summary>
        bool IsLeftOf(float x);

        bool IsRightOf(float x);

        /// <summary>
        /// Whether the whole shape lies at a smaller Y than y.
        /// </summary>
        bool IsAbove(float y);

        bool IsBelow(float y);

        /// <summary>
        /// A copy rotated around a point; negative radians for clockwise.
        /// </summary>
        IShape RotateAround(in Vector2 point, float radians);

        IShape RotateAroundOrigin(float radians);
    }
}
