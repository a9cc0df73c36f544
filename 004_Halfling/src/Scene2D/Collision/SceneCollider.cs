using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Geometry.Containers;

namespace Halfling.Scene2D.Collision;

/// <summary>
/// Looks, every update, for the <see cref="SceneCollidee">SceneCollidees</see> on its collision
/// layers whose world shapes meet its own, and raises <see cref="Collision"/> for each.
/// </summary>
public class SceneCollider : SceneComponent
{
    private readonly List<Geo<SceneCollidee, IBounded2DShape>> _found = new List<Geo<SceneCollidee, IBounded2DShape>>();

    public SceneCollider(I2DShape shape)
    {
        Shape = shape ?? throw new ArgumentNullException(nameof(shape));
    }

    /// <summary>
    /// The collision shape, in the node's space.
    /// </summary>
    public I2DShape Shape { get; set; }

    /// <summary>
    /// The collision layers this collider meets: bit n for layer n.
    /// </summary>
    public uint CollisionMask { get; set; } = uint.MaxValue;

    public event EventHandler<CollisionEventArgs>? Collision;

    protected override void Update(SceneRoot root)
    {
        var worldShape = (I2DShape)Node!.TransformShapeToWorld(Shape);
        _found.Clear();
        root.Collidables.FindIntersectsWith(worldShape, _found, CollisionMask);
        foreach (Geo<SceneCollidee, IBounded2DShape> geo in _found)
            Collision?.Invoke(this, new CollisionEventArgs(this, geo.Object));
        _found.Clear();
    }

    protected override SceneComponent GetClone(IDictionary<object, object> clones)
    {
        return new SceneCollider(Shape) { CollisionMask = CollisionMask };
    }
}
