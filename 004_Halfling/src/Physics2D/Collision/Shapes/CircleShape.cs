using System;
using Halfling.Geometry;
using Halfling.Physics2D.Common;

namespace Halfling.Physics2D.Collision.Shapes;

/// <summary>
/// A circle of a given radius around <see cref="Position"/> (in body coordinates).
/// </summary>
public class CircleShape : Shape {
    private Vector2 _position;

    public CircleShape(float radius, float density) : base(density) {
        if (radius < 0f) throw new ArgumentOutOfRangeException(nameof(radius));
        Radius = radius;
        ComputeProperties();
    }

    public override ShapeType ShapeType => ShapeType.Circle;

    /// <summary>
    /// The centre of the circle in body coordinates.
    /// </summary>
    public Vector2 Position {
        get => _position;
        set {
            _position = value;
            ComputeProperties();
        }
    }

    protected override void ComputeProperties() {
        float area = MathF.PI * Radius * Radius;
        MassData.Area = area;
        MassData.Mass = Density * area;
        MassData.Centroid = _position;
        // A disc turns about its centre with m*r²/2; the parallel axis theorem moves that to the
        // body origin.
        MassData.Inertia = MassData.Mass * (0.5f * Radius * Radius + MathUtils.LengthSquared(_position));
    }

    public override void ComputeAABB(out AABB aabb, ref Transform transform, int childIndex) {
        Vector2 p = transform.Apply(_position);
        aabb = new AABB(new Vector2(p.X - Radius, p.Y - Radius), new Vector2(p.X + Radius, p.Y + Radius));
    }

    public override bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform, int childIndex) {
        output = default;
        // The ray's own thickness grows the circle by as much.
        float radius = Radius + input.Radius;
        Vector2 center = transform.Apply(_position);
        Vector2 s = input.Point1 - center;
        float b = MathUtils.LengthSquared(s) - radius * radius;

        // Solve |s + t*r|² = radius² for the smaller t.
        Vector2 r = input.Point2 - input.Point1;
        float c = MathUtils.Dot(s, r);
        float rr = MathUtils.LengthSquared(r);
        float sigma = c * c - rr * b;

        // A negative discriminant misses; a zero-length ray cannot hit.
        if (sigma < 0f || rr < float.Epsilon)
            return false;

        float a = -(c + MathF.Sqrt(sigma));

        // The hit must lie on the ray within MaxFraction; a ray starting inside reports nothing.
        if (0f <= a && a <= input.MaxFraction * rr) {
            a /= rr;
            output.Fraction = a;
            output.Normal = MathUtils.Normalize(s + a * r);
            return true;
        }
        return false;
    }

    public override bool TestPoint(ref Transform transform, ref Vector2 point) {
        Vector2 d = point - transform.Apply(_position);
        return MathUtils.LengthSquared(d) <= Radius * Radius;
    }

    public override float DistanceSquared(ref Transform transform, Vector2 point, out Vector2 closestPoint) {
        Vector2 center = transform.Apply(_position);
        Vector2 d = point - center;
        float length = MathUtils.Length(d);
        if (length <= Radius) {
            closestPoint = point;
            return 0f;
        }
        closestPoint = center + d * (Radius / length);
        float distance = length - Radius;
        return distance * distance;
    }

    public override Shape Clone() {
        return new CircleShape(Radius, Density) { Position = _position };
    }
}
