namespace Halfling.Geometry
{
    /// <summary>
    /// A quarter of the plane around a point, with Y growing downward.
    /// </summary>
    public enum Quadrant
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }
}
