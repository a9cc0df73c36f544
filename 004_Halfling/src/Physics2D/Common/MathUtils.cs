using System;
using Halfling.Geometry;

namespace Halfling.Physics2D.Common;

/// <summary>
/// The small vector helpers the solver and the collision routines share.
/// </summary>
public static class MathUtils {
    public static float Dot(Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// The z component of the 3D cross product of a and b.
    /// </summary>
    public static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// The cross product of a vector and a scalar (the vector turned a quarter clockwise, scaled).
    /// </summary>
    public static Vector2 Cross(Vector2 a, float s) => new Vector2(s * a.Y, -s * a.X);

    /// <summary>
    /// The cross product of a scalar and a vector: the velocity of a point at offset a on a body
    /// turning at s radians per second.
    /// </summary>
    public static Vector2 Cross(float s, Vector2 a) => new Vector2(-s * a.Y, s * a.X);

    public static float LengthSquared(Vector2 v) => v.X * v.X + v.Y * v.Y;

    public static float Length(Vector2 v) => MathF.Sqrt(v.X * v.X + v.Y * v.Y);

    /// <summary>
    /// Returns v scaled to length one, or zero when v is (almost) zero.
    /// </summary>
    public static Vector2 Normalize(Vector2 v) {
        float length = Length(v);
        if (length < float.Epsilon)
            return default;
        return new Vector2(v.X / length, v.Y / length);
    }
}
