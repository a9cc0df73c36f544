using Halfling.Geometry;

namespace Halfling.Physics2D.Collision;

/// <summary>
/// Where a ray hit: the hit point is Point1 + Fraction * (Point2 - Point1), and Normal is the
/// surface normal there.
/// </summary>
public struct RayCastOutput {
    public Vector2 Normal;
    public float Fraction;
}
