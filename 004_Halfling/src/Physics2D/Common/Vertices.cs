using System.Collections.Generic;
using Halfling.Geometry;

namespace Halfling.Physics2D.Common;

/// <summary>
/// The corner points of a polygon, in order.
/// </summary>
public class Vertices : List<Vector2> {
    public Vertices() { }

    public Vertices(int capacity) : base(capacity) { }

    public Vertices(IEnumerable<Vector2> vertices) : base(vertices) { }

    /// <summary>
    /// The signed area: positive when the points run counter-clockwise (with y pointing up).
    /// </summary>
    public float GetSignedArea() {
        float area = 0f;
        for (int i = 0; i < Count; i++) {
            Vector2 a = this[i];
            Vector2 b = this[(i + 1) % Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area * 0.5f;
    }
}
