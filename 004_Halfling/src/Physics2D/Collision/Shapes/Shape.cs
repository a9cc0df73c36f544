using Halfling.Geometry;
using Halfling.Physics2D.Common;

namespace Halfling.Physics2D.Collision.Shapes;

/// <summary>
/// The geometry of a fixture, in the local frame of its body.
/// </summary>
public abstract class Shape {
    private float _density;

    protected Shape(float density) {
        _density = density;
    }

    public abstract ShapeType ShapeType { get; }

    /// <summary>
    /// Mass per unit of area. Changing it recomputes <see cref="MassData"/>.
    /// </summary>
    public float Density {
        get => _density;
        set {
            _density = value;
            ComputeProperties();
        }
    }

    /// <summary>
    /// The radius of a circle; polygons have none.
    /// </summary>
    public float Radius { get; protected set; }

    public MassData MassData;

    /// <summary>
    /// Recomputes the mass data from the geometry and the density.
    /// </summary>
    protected abstract void ComputeProperties();

    /// <summary>
    /// The box around this shape placed by the transform.
    /// </summary>
    public abstract void ComputeAABB(out AABB aabb, ref Transform transform, int childIndex);

    /// <summary>
    /// Casts a ray (in world coordinates) against this shape placed by the transform. Returns
    /// false when the ray misses within its MaxFraction or starts inside the shape.
    /// </summary>
    public abstract bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform, int childIndex);

    /// <summary>
    /// True when the world point lies inside this shape placed by the transform.
    /// </summary>
    public abstract bool TestPoint(ref Transform transform, ref Vector2 point);

    /// <summary>
    /// The point of this shape nearest to a world point, and its squared distance (zero when the
    /// point is inside).
    /// </summary>
    public abstract float DistanceSquared(ref Transform transform, Vector2 point, out Vector2 closestPoint);

    public abstract Shape Clone();
}
