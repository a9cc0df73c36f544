using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Physics2D.Common;

namespace Halfling.Physics2D.Collision.Shapes;

/// <summary>
/// A convex polygon in body coordinates. The vertices are stored counter-clockwise (with y
/// pointing up), each edge with its outward normal.
/// </summary>
public class PolygonShape : Shape {
    public PolygonShape(Vertices vertices, float density) : base(density) {
        if (vertices == null) throw new ArgumentNullException(nameof(vertices));
        if (vertices.Count < 3) throw new ArgumentException("A polygon needs at least three vertices.", nameof(vertices));

        Vertices = Settings.UseConvexHullPolygons ? ConvexHull(vertices) : new Vertices(vertices);
        // The edge normals below point outward only for counter-clockwise vertices.
        if (Vertices.GetSignedArea() < 0f)
            Vertices.Reverse();

        Normals = new Vertices(Vertices.Count);
        for (int i = 0; i < Vertices.Count; i++) {
            Vector2 edge = Vertices[(i + 1) % Vertices.Count] - Vertices[i];
            Normals.Add(MathUtils.Normalize(new Vector2(edge.Y, -edge.X)));
        }
        ComputeProperties();
    }

    public override ShapeType ShapeType => ShapeType.Polygon;

    public Vertices Vertices { get; }

    /// <summary>
    /// The outward normal of the edge from vertex i to vertex i + 1.
    /// </summary>
    public Vertices Normals { get; }

    /// <summary>
    /// A width by height box centred on <paramref name="center"/>.
    /// </summary>
    public static PolygonShape CreateRectangle(float width, float height, float density, Vector2 center) {
        float hx = width * 0.5f, hy = height * 0.5f;
        var vertices = new Vertices(4) {
            new Vector2(center.X - hx, center.Y - hy),
            new Vector2(center.X + hx, center.Y - hy),
            new Vector2(center.X + hx, center.Y + hy),
            new Vector2(center.X - hx, center.Y + hy)
        };
        return new PolygonShape(vertices, density);
    }

    protected override void ComputeProperties() {
        // Vertices is still null while the base constructor runs.
        if (Vertices == null)
            return;

        // The polygon is split into triangles fanning out from the first vertex; their areas,
        // centroids and second moments add up.
        Vector2 s = Vertices[0];
        float area = 0f, inertia = 0f;
        Vector2 center = default;
        for (int i = 0; i < Vertices.Count; i++) {
            Vector2 e1 = Vertices[i] - s;
            Vector2 e2 = Vertices[(i + 1) % Vertices.Count] - s;
            float d = MathUtils.Cross(e1, e2);
            float triangleArea = 0.5f * d;
            area += triangleArea;
            center += triangleArea * (1f / 3f) * (e1 + e2);

            float intx2 = e1.X * e1.X + e2.X * e1.X + e2.X * e2.X;
            float inty2 = e1.Y * e1.Y + e2.Y * e1.Y + e2.Y * e2.Y;
            inertia += (0.25f / 3f * d) * (intx2 + inty2);
        }

        MassData.Area = area;
        MassData.Mass = Density * area;
        center = area > float.Epsilon ? center * (1f / area) : default;
        MassData.Centroid = center + s;
        // The sum is about the first vertex; shift it to the centroid and then to the body origin.
        MassData.Inertia = Density * inertia + MassData.Mass * (MathUtils.LengthSquared(MassData.Centroid) - MathUtils.LengthSquared(center));
    }

    public override void ComputeAABB(out AABB aabb, ref Transform transform, int childIndex) {
        Vector2 lower = transform.Apply(Vertices[0]);
        Vector2 upper = lower;
        for (int i = 1; i < Vertices.Count; i++) {
            Vector2 v = transform.Apply(Vertices[i]);
            lower = new Vector2(MathF.Min(lower.X, v.X), MathF.Min(lower.Y, v.Y));
            upper = new Vector2(MathF.Max(upper.X, v.X), MathF.Max(upper.Y, v.Y));
        }
        aabb = new AABB(lower, upper);
    }

    public override bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform, int childIndex) {
        output = default;

        // The ray is clipped against the half-plane of every edge, in the polygon's own frame.
        // A thick ray pushes every edge out by its radius.
        Vector2 p1 = transform.ApplyInverse(input.Point1);
        Vector2 p2 = transform.ApplyInverse(input.Point2);
        Vector2 d = p2 - p1;

        float lower = 0f, upper = input.MaxFraction;
        int index = -1;
        for (int i = 0; i < Vertices.Count; i++) {
            float numerator = MathUtils.Dot(Normals[i], Vertices[i] - p1) + input.Radius;
            float denominator = MathUtils.Dot(Normals[i], d);

            if (denominator == 0f) {
                // Parallel to this edge and outside it: a miss.
                if (numerator < 0f)
                    return false;
            }
            else if (denominator < 0f && numerator < lower * denominator) {
                // The ray enters this half-plane later than the others so far.
                lower = numerator / denominator;
                index = i;
            }
            else if (denominator > 0f && numerator < upper * denominator) {
                // The ray leaves this half-plane earlier than the others so far.
                upper = numerator / denominator;
            }

            if (upper < lower)
                return false;
        }

        // No entering edge means the ray starts inside the polygon.
        if (index < 0)
            return false;

        output.Fraction = lower;
        output.Normal = transform.Rotation.Apply(Normals[index]);
        return true;
    }

    public override bool TestPoint(ref Transform transform, ref Vector2 point) {
        Vector2 local = transform.ApplyInverse(point);
        for (int i = 0; i < Vertices.Count; i++) {
            if (MathUtils.Dot(Normals[i], local - Vertices[i]) > 0f)
                return false;
        }
        return true;
    }

    public override float DistanceSquared(ref Transform transform, Vector2 point, out Vector2 closestPoint) {
        if (TestPoint(ref transform, ref point)) {
            closestPoint = point;
            return 0f;
        }

        Vector2 local = transform.ApplyInverse(point);
        float best = float.MaxValue;
        Vector2 bestPoint = default;
        for (int i = 0; i < Vertices.Count; i++) {
            Vector2 a = Vertices[i];
            Vector2 b = Vertices[(i + 1) % Vertices.Count];
            Vector2 ab = b - a;
            float t = MathUtils.Dot(local - a, ab) / MathUtils.LengthSquared(ab);
            t = MathF.Max(0f, MathF.Min(1f, t));
            Vector2 p = a + ab * t;
            float dist = MathUtils.LengthSquared(local - p);
            if (dist < best) {
                best = dist;
                bestPoint = p;
            }
        }
        closestPoint = transform.Apply(bestPoint);
        return best;
    }

    public override Shape Clone() {
        return new PolygonShape(Vertices, Density);
    }

    /// <summary>
    /// The convex hull of the points (Andrew's monotone chain), counter-clockwise.
    /// </summary>
    private static Vertices ConvexHull(Vertices points) {
        var sorted = new List<Vector2>(points);
        sorted.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));

        var hull = new Vector2[sorted.Count * 2];
        int k = 0;
        // Lower chain, then upper chain; a point that does not turn left is dropped.
        for (int i = 0; i < sorted.Count; i++) {
            while (k >= 2 && MathUtils.Cross(hull[k - 1] - hull[k - 2], sorted[i] - hull[k - 2]) <= 0f) k--;
            hull[k++] = sorted[i];
        }
        for (int i = sorted.Count - 2, t = k + 1; i >= 0; i--) {
            while (k >= t && MathUtils.Cross(hull[k - 1] - hull[k - 2], sorted[i] - hull[k - 2]) <= 0f) k--;
            hull[k++] = sorted[i];
        }

        var result = new Vertices(k - 1);
        for (int i = 0; i < k - 1; i++)
            result.Add(hull[i]);
        return result;
    }
}
