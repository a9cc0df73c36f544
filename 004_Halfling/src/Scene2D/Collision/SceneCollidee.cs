using System;
using System.Collections.Generic;
using Halfling.Geometry;

namespace Halfling.Scene2D.Collision;

/// <summary>
/// Represents an object that can be collided with by <see cref="SceneCollider">SceneColliders</see>.
/// </summary>
public partial class SceneCollidee : SceneComponent
{
    /// <summary>
    /// Gets or sets the collision shape.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="value">value</paramref> is null.
    /// </exception>
    public IShape Shape
    {
        get => p_shape;
        set
        {
            // Null is rejected because the change handler transforms the shape into world space.
            if (value == null)
                throw new ArgumentNullException("value");
            // An equal shape skips the remove and re-add work.
            if (!value.Equals(p_shape))
            {
                p_shape = value;
                // Before attachment there is no node to transform with. Activation runs the
                // handler then.
                if (Node != null)
                    OnTransformOrShapeChanged(null, null);
            }
        }
    }

    /// <summary>
    /// Gets or sets the collision layer, represented by an integer between 0 and 31, inclusive.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="value">value</paramref> is less than zero or greater than 31.
    /// </exception>
    public int CollisionLayer
    {
        get => p_collisionLayer;
        set
        {
            // Valid layers are 0 through 31, which gives 32 layers.
            if(value < 0 || value > 31)
                throw new ArgumentOutOfRangeException("value", "The specified collision layer must be between 0 and 31, inclusive.");
            if (value != p_collisionLayer)
            {
                // The entry on the old layer is taken out, and the re-add puts it on the new one.
                if (RootNode != null)
                    RemoveFromCollidables();
                p_collisionLayer = value;
                // The root is refreshed only when the layer actually changes.
                SetNeedsReAddCollidable();
            }
        }
    }

    /// <summary>
    /// Called by the scene management system when this component and its parent object are marked as active in order
    /// to initialize them. For non-networked
    /// scene components, this should be called after activating all child objects but before activating all child components.
    /// </summary>
    protected override void OnComponentActivated()
    {
        // The handler is subscribed first, then run once so the current transform is applied right
        // away.
        Node.WorldTransformChanged += OnTransformOrShapeChanged;
        OnTransformOrShapeChanged(null, null);
    }

    /// <summary>
    /// Called by the scene management system when this component and its parent object are marked as inactive in order
    /// to deactivate them. For non-networked
    /// scene components, this should be called before deactivating the child objects and components.
    /// </summary>
    protected override void OnComponentDeactivated()
    {
        // Unsubscribing first stops a late transform change from re-scheduling a re-add after
        // removal.
        Node.WorldTransformChanged -= OnTransformOrShapeChanged;
        RemoveFromCollidables();
    }

    /// <summary>
    /// Called when the world transform of this component's node changes, or when this collidee's shape changes.
    /// </summary>
    /// <param name="sender">Who sent the event.</param>
    /// <param name="args">The arguments sent with this event.</param>
    private void OnTransformOrShapeChanged(object sender, EventArgs args)
    {
        // The old entry is removed before the shape is transformed again. The re-add is deferred
        // to the next pre-scene update.
        RemoveFromCollidables();
        _transformedShape = Node.TransformShapeToWorld(this.Shape) as IBounded2DShape;
        SetNeedsReAddCollidable();
    }

    /// <summary>
    /// Sets this collidee to be re-added to the <see cref="SceneRoot"/> collidables collection in the next pre-scene update.
    /// No action is taken if this collidee has not yet become active or if
    /// this collidee will soon be re-added by a previous call to this method.
    /// </summary>
    protected void SetNeedsReAddCollidable()
    {
        // Nothing is scheduled before activation. The flag merges several changes within one
        // update into a single callback.
        if (RootNode != null && !_needsReAdd)
        {
            _needsReAdd = true;
            AddOneTimePreSceneUpdateCallback(ReAddCollidableCallback);
        }
    }

    /// <summary>
    /// Called before a scene root update.
    /// </summary>
    /// <param name="root">The root.</param>
    private void ReAddCollidableCallback(SceneRoot root)
    {
        ReAddCollidable();
    }

    /// <summary>
    /// Re-adds the transformed collision shape to the <see cref="SceneRoot"/> collidables collection. If this collidee is
    /// not active or do not need to be re-added to the collection, no action is taken.
    /// </summary>
    private void ReAddCollidable()
    {
        if (_needsReAdd)
        {
            // The collidee may have gone inactive since scheduling. The flag is cleared either way
            // so later changes can schedule again.
            if (IsActive)
                AddToCollidables();
            _needsReAdd = false;
        }
    }

    /// <summary>
    /// Adds the transformed collision shape to the <see cref="SceneRoot"/> collidables collection.
    /// If this collidee has a null transformed shape, no action is taken.
    /// </summary>
    private void AddToCollidables()
    {
        if (_transformedShape != null)
            RootNode.Collidables.Add(this, this._transformedShape, CollisionLayer);
    }

    /// <summary>
    /// Removes the transformed collision shape from the <see cref="SceneRoot"/> collidables collection.
    /// If this collidee has a null shape, no action is taken.
    /// </summary>
    private void RemoveFromCollidables()
    {
        if (_transformedShape != null)
            RootNode.Collidables.Remove(this, this._transformedShape, uint.MaxValue);
    }

    /// <summary>
    /// Gets a clone of this scene component. No first-pass operations are recorded.
    /// Please remember to set the <see cref="SceneComponent.Tag">Tag</see> of the clone if
    /// this scene component contains relational data.
    /// </summary>
    /// <param name="clones">Clones mapped by their sources.</param>
    /// <returns>A clone of this scene component.</returns>
    protected override SceneComponent GetClone(IDictionary<Object, Object> clones)
    {
        // The clone shares this Shape instance. Both values go through the setters, so the layer
        // is range-checked again.
        return new SceneCollidee() { Shape = this.Shape, CollisionLayer = this.CollisionLayer };
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SceneCollidee">SceneCollidee</see> class.
    /// </summary>
    public SceneCollidee()
    {
        // A default shape means Shape is never null, even before one is assigned.
        this.p_shape = new RotRect(-1, -1, +2, +2, Direction.Zero);
    }
}
