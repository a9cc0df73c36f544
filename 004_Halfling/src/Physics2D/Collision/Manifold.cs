using Halfling.Geometry;
using Halfling.Physics2D.Common;

namespace Halfling.Physics2D.Collision;

/// <summary>
/// The contact points of two touching shapes, in world coordinates. Normal points from the first
/// shape (fixture A) to the second; each point has its separation (negative while overlapping).
/// </summary>
public struct Manifold {
    public Vector2 Normal;
    public FixedArray2<Vector2> Points;
    public FixedArray2<float> Separations;
    public int PointCount;
}
