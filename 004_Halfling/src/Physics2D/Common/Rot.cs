using System;
using Halfling.Geometry;

namespace Halfling.Physics2D.Common;

/// <summary>
/// A rotation kept as its sine and cosine, so rotating a vector needs no trigonometry.
/// </summary>
public struct Rot {
    public float Sin;
    public float Cos;

    public Rot(float angle) {
        Sin = MathF.Sin(angle);
        Cos = MathF.Cos(angle);
    }

    public float Angle => MathF.Atan2(Sin, Cos);

    public static Rot Identity => new Rot { Sin = 0f, Cos = 1f };

    /// <summary>
    /// Rotates a vector by this rotation.
    /// </summary>
    public readonly Vector2 Apply(Vector2 v) => new Vector2(Cos * v.X - Sin * v.Y, Sin * v.X + Cos * v.Y);

    /// <summary>
    /// Rotates a vector by the inverse of this rotation.
    /// </summary>
    public readonly Vector2 ApplyInverse(Vector2 v) => new Vector2(Cos * v.X + Sin * v.Y, -Sin * v.X + Cos * v.Y);
}
