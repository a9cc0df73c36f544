/*
 * Names the collider that raised Collision and the collidee whose shape it met.
 */
namespace Halfling.Scene2D.Collision;

public partial class CollisionEventArgs
{
    public SceneCollider Collider { get; }

    public SceneCollidee Collidee { get; }
}
