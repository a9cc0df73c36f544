using System;

namespace Halfling.Scene2D.Collision;

/// <summary>
/// Represents arguments for a collider-to-collidee event, which indicates that the collider has collided with a collidee.
/// </summary>
public partial class CollisionEventArgs : EventArgs
{
    /// <summary>
    /// Constructs a collider-to-collidee event instance.
    /// </summary>
    /// <param name="collider">The collider.</param>
    /// <param name="collidee">The collidee with whom the collider collided.</param>
    public CollisionEventArgs(SceneCollider collider, SceneCollidee collidee)
    {
        // Stored as given, with no null checks.
        Collider = collider;
        Collidee = collidee;
    }
}
