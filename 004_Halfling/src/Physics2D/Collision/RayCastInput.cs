using Halfling.Geometry;

namespace Halfling.Physics2D.Collision;

/// <summary>
/// A ray from Point1 toward Point2. Hits are looked for up to MaxFraction of that segment (1 is
/// Point2 itself); Radius makes the ray that much thicker.
/// </summary>
public struct RayCastInput {
    public Vector2 Point1;
    public Vector2 Point2;
    public float MaxFraction;
    public float Radius;
}
