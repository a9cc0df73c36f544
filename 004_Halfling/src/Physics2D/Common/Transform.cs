using Halfling.Geometry;

namespace Halfling.Physics2D.Common;

/// <summary>
/// A translation and a rotation: the placement of a body (and so of its shapes) in the world.
/// </summary>
public struct Transform {
    public Vector2 Position;
    public Rot Rotation;

    public Transform(Vector2 position, float angle) {
        Position = position;
        Rotation = new Rot(angle);
    }

    public static Transform Identity => new Transform { Position = default, Rotation = Rot.Identity };

    /// <summary>
    /// Maps a point from the local frame into the world.
    /// </summary>
    public readonly Vector2 Apply(Vector2 localPoint) => Rotation.Apply(localPoint) + Position;

    /// <summary>
    /// Maps a world point into the local frame.
    /// </summary>
    public readonly Vector2 ApplyInverse(Vector2 worldPoint) => Rotation.ApplyInverse(worldPoint - Position);
}
