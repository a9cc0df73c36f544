using Halfling.Geometry;

namespace Halfling.Scene2D.Collision;

public partial class SceneCollidee
{
    /// <summary>
    /// The collision shape, in the node's space.
    /// </summary>
    protected IShape p_shape;

    protected int p_collisionLayer;

    /// <summary>
    /// The shape in world space, as last added to the root's collidables.
    /// </summary>
    private IBounded2DShape? _transformedShape;

    /// <summary>
    /// Set while a re-add to the collidables waits for the next scene update.
    /// </summary>
    private bool _needsReAdd;
}
