using System;
using Halfling.Geometry;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;

namespace Halfling.Physics2D.Collision;

/// <summary>
/// Finds the contact points of two placed shapes. The manifold's normal points from shape A to
/// shape B; a pair that does not touch gives a manifold with no points.
/// </summary>
public static class Narrowphase {
    public static void Collide(out Manifold manifold, Shape shapeA, ref Transform xfA, Shape shapeB, ref Transform xfB) {
        manifold = default;
        if (shapeA is CircleShape circleA) {
            if (shapeB is CircleShape circleB)
                CollideCircles(ref manifold, circleA, ref xfA, circleB, ref xfB);
            else {
                // Done the other way round, then turned to point from A to B again.
                CollidePolygonAndCircle(ref manifold, (PolygonShape)shapeB, ref xfB, circleA, ref xfA);
                manifold.Normal = -manifold.Normal;
            }
        }
        else if (shapeB is CircleShape circleB)
            CollidePolygonAndCircle(ref manifold, (PolygonShape)shapeA, ref xfA, circleB, ref xfB);
        else
            CollidePolygons(ref manifold, (PolygonShape)shapeA, ref xfA, (PolygonShape)shapeB, ref xfB);
    }

    private static void CollideCircles(ref Manifold manifold, CircleShape circleA, ref Transform xfA, CircleShape circleB, ref Transform xfB) {
        Vector2 cA = xfA.Apply(circleA.Position);
        Vector2 cB = xfB.Apply(circleB.Position);
        Vector2 d = cB - cA;
        float radius = circleA.Radius + circleB.Radius;
        float distSq = MathUtils.LengthSquared(d);
        if (distSq > radius * radius)
            return;

        float dist = MathF.Sqrt(distSq);
        // Two circles on the same centre get an arbitrary normal.
        Vector2 normal = dist > float.Epsilon ? d * (1f / dist) : new Vector2(1f, 0f);
        Vector2 pA = cA + normal * circleA.Radius;
        Vector2 pB = cB - normal * circleB.Radius;

        manifold.Normal = normal;
        manifold.Points[0] = (pA + pB) * 0.5f;
        manifold.Separations[0] = dist - radius;
        manifold.PointCount = 1;
    }

    private static void CollidePolygonAndCircle(ref Manifold manifold, PolygonShape polygon, ref Transform xfA, CircleShape circle, ref Transform xfB) {
        // Worked out in the polygon's frame.
        Vector2 c = xfA.ApplyInverse(xfB.Apply(circle.Position));
        float radius = circle.Radius;
        var vertices = polygon.Vertices;
        var normals = polygon.Normals;

        // The edge the centre lies farthest outside of.
        int normalIndex = 0;
        float separation = float.MinValue;
        for (int i = 0; i < vertices.Count; i++) {
            float s = MathUtils.Dot(normals[i], c - vertices[i]);
            if (s > radius)
                return;
            if (s > separation) {
                separation = s;
                normalIndex = i;
            }
        }

        Vector2 v1 = vertices[normalIndex];
        Vector2 v2 = vertices[(normalIndex + 1) % vertices.Count];
        Vector2 normal, facePoint;
        if (separation < float.Epsilon) {
            // The centre is inside the polygon: push out through the nearest edge.
            normal = normals[normalIndex];
            facePoint = c - normal * separation;
        }
        else {
            float u1 = MathUtils.Dot(c - v1, v2 - v1);
            float u2 = MathUtils.Dot(c - v2, v1 - v2);
            if (u1 <= 0f || u2 <= 0f) {
                // Beyond an end of the edge: the nearest feature is that corner.
                facePoint = u1 <= 0f ? v1 : v2;
                if (MathUtils.LengthSquared(c - facePoint) > radius * radius)
                    return;
                normal = MathUtils.Normalize(c - facePoint);
            }
            else {
                normal = normals[normalIndex];
                facePoint = c - normal * MathUtils.Dot(c - v1, normal);
            }
            separation = MathUtils.Dot(c - facePoint, normal);
        }

        Vector2 circlePoint = c - normal * radius;
        manifold.Normal = xfA.Rotation.Apply(normal);
        manifold.Points[0] = xfA.Apply((facePoint + circlePoint) * 0.5f);
        manifold.Separations[0] = separation - radius;
        manifold.PointCount = 1;
    }

    private static void CollidePolygons(ref Manifold manifold, PolygonShape polyA, ref Transform xfA, PolygonShape polyB, ref Transform xfB) {
        Vector2[] verticesA = ToWorld(polyA.Vertices, ref xfA, false);
        Vector2[] normalsA = ToWorld(polyA.Normals, ref xfA, true);
        Vector2[] verticesB = ToWorld(polyB.Vertices, ref xfB, false);
        Vector2[] normalsB = ToWorld(polyB.Normals, ref xfB, true);

        // Separating axis test on the edge normals of both polygons.
        float separationA = FindMaxSeparation(out int edgeA, verticesA, normalsA, verticesB);
        if (separationA > 0f)
            return;
        float separationB = FindMaxSeparation(out int edgeB, verticesB, normalsB, verticesA);
        if (separationB > 0f)
            return;

        // The reference face is the one of least penetration; A is preferred on a near tie so the
        // choice does not flicker between steps.
        Vector2[] vertices1, normals1, vertices2, normals2;
        int edge1;
        bool flip;
        if (separationB > separationA + 0.1f * Settings.LinearSlop) {
            vertices1 = verticesB; normals1 = normalsB; vertices2 = verticesA; normals2 = normalsA;
            edge1 = edgeB;
            flip = true;
        }
        else {
            vertices1 = verticesA; normals1 = normalsA; vertices2 = verticesB; normals2 = normalsB;
            edge1 = edgeA;
            flip = false;
        }

        // The incident edge is the edge of the other polygon most facing against the reference.
        Vector2 refNormal = normals1[edge1];
        int incident = 0;
        float minDot = float.MaxValue;
        for (int i = 0; i < normals2.Length; i++) {
            float dot = MathUtils.Dot(refNormal, normals2[i]);
            if (dot < minDot) {
                minDot = dot;
                incident = i;
            }
        }
        Vector2 i1 = vertices2[incident];
        Vector2 i2 = vertices2[(incident + 1) % vertices2.Length];

        Vector2 v11 = vertices1[edge1];
        Vector2 v12 = vertices1[(edge1 + 1) % vertices1.Length];
        Vector2 tangent = MathUtils.Normalize(v12 - v11);
        Vector2 normal = new Vector2(tangent.Y, -tangent.X);
        float frontOffset = MathUtils.Dot(normal, v11);
        float sideOffset1 = -MathUtils.Dot(tangent, v11);
        float sideOffset2 = MathUtils.Dot(tangent, v12);

        // The incident edge is clipped to the sides of the reference edge.
        if (ClipSegment(ref i1, ref i2, -tangent, sideOffset1) < 2)
            return;
        if (ClipSegment(ref i1, ref i2, tangent, sideOffset2) < 2)
            return;

        manifold.Normal = flip ? -normal : normal;
        int count = 0;
        foreach (Vector2 cp in new[] { i1, i2 }) {
            float separation = MathUtils.Dot(normal, cp) - frontOffset;
            if (separation <= 0f) {
                // Halfway between the incident point and the reference face.
                manifold.Points[count] = cp - normal * (0.5f * separation);
                manifold.Separations[count] = separation;
                count++;
            }
        }
        manifold.PointCount = count;
    }

    private static Vector2[] ToWorld(Vertices points, ref Transform xf, bool directions) {
        var result = new Vector2[points.Count];
        for (int i = 0; i < result.Length; i++)
            result[i] = directions ? xf.Rotation.Apply(points[i]) : xf.Apply(points[i]);
        return result;
    }

    /// <summary>
    /// The largest distance by which polygon 2 lies outside an edge of polygon 1 (negative while
    /// they overlap on every edge), and that edge.
    /// </summary>
    private static float FindMaxSeparation(out int edgeIndex, Vector2[] vertices1, Vector2[] normals1, Vector2[] vertices2) {
        edgeIndex = 0;
        float maxSeparation = float.MinValue;
        for (int i = 0; i < vertices1.Length; i++) {
            float si = float.MaxValue;
            for (int j = 0; j < vertices2.Length; j++)
                si = MathF.Min(si, MathUtils.Dot(normals1[i], vertices2[j] - vertices1[i]));
            if (si > maxSeparation) {
                maxSeparation = si;
                edgeIndex = i;
            }
        }
        return maxSeparation;
    }

    /// <summary>
    /// Clips the segment to the side of the line (dot(normal, p) = offset) that the normal points
    /// away from. Returns how many points are left (the segment is kept only if that is two).
    /// </summary>
    private static int ClipSegment(ref Vector2 p1, ref Vector2 p2, Vector2 normal, float offset) {
        float d1 = MathUtils.Dot(normal, p1) - offset;
        float d2 = MathUtils.Dot(normal, p2) - offset;
        if (d1 <= 0f && d2 <= 0f)
            return 2;
        if (d1 > 0f && d2 > 0f)
            return 0;
        // One end is outside: move it to where the segment crosses the line.
        Vector2 cross = p1 + (p2 - p1) * (d1 / (d1 - d2));
        if (d1 > 0f) p1 = cross;
        else p2 = cross;
        return 2;
    }
}
