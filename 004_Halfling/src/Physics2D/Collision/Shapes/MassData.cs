using Halfling.Geometry;

namespace Halfling.Physics2D.Collision.Shapes;

/// <summary>
/// The mass of a shape, its centroid, and its rotational inertia about the shape's origin.
/// </summary>
public struct MassData {
    public float Area;
    public float Mass;
    public Vector2 Centroid;
    public float Inertia;
}
