using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Threading;

namespace Halfling.Scene2D
{
    /// <summary>
    /// A node of the scene tree: a transform relative to its parent, child nodes and components.
    /// A node is active while it and all its parents are self-active and the tree hangs under a
    /// <see cref="SceneRoot"/>; its components take part in the scene (update, draw, input) only
    /// while it is active.
    /// </summary>
    public partial class SceneNode : IDisposable
    {
        private static readonly RootEventArgs s_rootEventArgs = new RootEventArgs();

        private SceneNode? _parent;
        private readonly List<SceneNode> _children = new List<SceneNode>();
        private bool _selfActive = true;
        private bool _isActive;

        private Vector2 _location;
        private Direction _rotation;
        private Vector2 _scale = new Vector2(1f, 1f);

        private bool _worldValid;
        private Matrix _worldTransform;
        private Vector2 _worldLocation;
        private Direction _worldRotation;
        private Vector2 _worldScale;

        public SceneNode(string name = "unnamed node")
        {
            Name = name;
            Components = new SceneComponentCollection(this);
        }

        /// <summary>
        /// Raised when the node becomes active.
        /// </summary>
        public event EventHandler<EventArgs>? Activated;

        /// <summary>
        /// Raised when the node stops being active.
        /// </summary>
        public event EventHandler<EventArgs>? Deactivated;

        /// <summary>
        /// Raised just before the node leaves its parent.
        /// </summary>
        public event EventHandler<EventArgs>? Unparenting;

        /// <summary>
        /// Raised just after the node joins a parent.
        /// </summary>
        public event EventHandler<EventArgs>? Parented;

        /// <summary>
        /// Raised when the node's tree comes under a <see cref="SceneRoot"/> (or under another one),
        /// on a node before its children and before the subtree is activated.
        /// </summary>
        public event EventHandler<RootEventArgs>? Rooted;

        /// <summary>
        /// Raised when the node's tree is about to leave its <see cref="SceneRoot"/>, on the children
        /// before their node and after the subtree is deactivated; <see cref="Root"/> still gives
        /// the root being left.
        /// </summary>
        public event EventHandler<RootEventArgs>? Unrooting;

        /// <summary>
        /// Raised when this node's own location, rotation or scale changes.
        /// </summary>
        public event EventHandler<EventArgs>? LocalTransformChanged;

        /// <summary>
        /// Raised when this node's place in the world changes: its own transform, a parent's, or
        /// its parent.
        /// </summary>
        public event EventHandler<EventArgs>? WorldTransformChanged;

        public string Name { get; set; }

        /// <summary>
        /// The parent node. Setting it moves this node (with its subtree) under the new parent,
        /// activating or deactivating it as the new place requires.
        /// </summary>
        public virtual SceneNode? Parent
        {
            get => _parent;
            set
            {
                if (value == _parent)
                    return;
                for (SceneNode? n = value; n != null; n = n.Parent)
                    if (n == this)
                        throw new InvalidOperationException("A node cannot be made a child of itself or of its own descendant.");

                SceneRoot? oldRoot = _parent != null ? Root : null;
                SceneRoot? newRoot = value?.Root;
                if (_parent != null)
                {
                    Unparenting?.Invoke(this, EventArgs.Empty);
                    // The subtree leaves the scene while it still knows its root.
                    SetActive(false);
                    if (oldRoot != null && oldRoot != newRoot)
                        RaiseUnrooting();
                    _parent._children.Remove(this);
                }
                _parent = value;
                _parent?._children.Add(this);
                InvalidateWorldTransform();
                if (newRoot != null && newRoot != oldRoot)
                    RaiseRooted();
                SetActive(GetInitParentIsActive() && _selfActive);
                if (_parent != null)
                    Parented?.Invoke(this, EventArgs.Empty);
            }
        }

        public SceneNodeChildren Children => _childrenView ??= new SceneNodeChildren(this, _children);

        private SceneNodeChildren? _childrenView;

        public SceneComponentCollection Components { get; }

        /// <summary>
        /// The root of the tree this node is in, or null when the tree has no scene root.
        /// </summary>
        public SceneRoot? Root
        {
            get
            {
                SceneNode node = this;
                while (node.Parent != null)
                    node = node.Parent;
                return node as SceneRoot;
            }
        }

        /// <summary>
        /// Whether this node is meant to be active; it is active only if its parents are too.
        /// </summary>
        public bool SelfActive
        {
            get => _selfActive;
            set
            {
                if (value == _selfActive)
                    return;
                _selfActive = value;
                SetActive(value && GetInitParentIsActive());
            }
        }

        public virtual bool IsActive => _isActive;

        #region Transform

        public Vector2 Location
        {
            get => _location;
            set
            {
                if (value == _location)
                    return;
                _location = value;
                OnLocalTransformChanged();
            }
        }

        public Direction Rotation
        {
            get => _rotation;
            set
            {
                if (value == _rotation)
                    return;
                _rotation = value;
                OnLocalTransformChanged();
            }
        }

        public Vector2 Scale
        {
            get => _scale;
            set
            {
                if (value == _scale)
                    return;
                _scale = value;
                OnLocalTransformChanged();
            }
        }

        /// <summary>
        /// The X scale; setting it sets both axes.
        /// </summary>
        public float UniformScale
        {
            get => _scale.X;
            set => Scale = new Vector2(value, value);
        }

        /// <summary>
        /// Location, then rotation, then scale, as a matrix (points are mapped as M * p).
        /// </summary>
        public Matrix LocalTransform => Matrix.Translation(_location) * Matrix.RotationZ(_rotation) * Matrix.Scaling(_scale);

        public Matrix WorldTransform
        {
            get
            {
                UpdateWorldTransform();
                return _worldTransform;
            }
        }

        public Vector2 WorldLocation
        {
            get
            {
                UpdateWorldTransform();
                return _worldLocation;
            }
            set => Location = _parent != null ? _parent.TransformPointFromWorld(value) : value;
        }

        public Direction WorldRotation
        {
            get
            {
                UpdateWorldTransform();
                return _worldRotation;
            }
            set => Rotation = _parent != null ? _parent.TransformRotationFromWorld(value) : value;
        }

        public Vector2 WorldScale
        {
            get
            {
                UpdateWorldTransform();
                return _worldScale;
            }
            set => Scale = _parent != null ? _parent.TransformScaleFromWorld(value) : value;
        }

        /// <summary>
        /// The world X scale; setting it sets both axes of this node's scale so that it results.
        /// </summary>
        public float WorldUniformScale
        {
            get => WorldScale.X;
            set => UniformScale = _parent != null ? value / _parent.WorldUniformScale : value;
        }

        /// <summary>
        /// Maps a point in this node's space to world space.
        /// </summary>
        public Vector2 TransformPointToWorld(Vector2 point)
        {
            Vector2 p = _location + (point * _scale).RotateAroundOrigin(_rotation);
            return _parent != null ? _parent.TransformPointToWorld(p) : p;
        }

        public Vector2 TransformPointFromWorld(Vector2 point)
        {
            Vector2 p = _parent != null ? _parent.TransformPointFromWorld(point) : point;
            return (p - _location).RotateAroundOrigin(-(float)_rotation) / _scale;
        }

        /// <summary>
        /// Maps a point in another node's space into this node's space.
        /// </summary>
        public Vector2 TransformPointFrom(Vector2 point, SceneNode other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            return TransformPointFromWorld(other.TransformPointToWorld(point));
        }

        /// <summary>
        /// Maps an offset (a direction and length, not a place) to world space: it is rotated and
        /// scaled but not moved.
        /// </summary>
        public Vector2 TransformOffsetToWorld(Vector2 offset)
        {
            Vector2 v = (offset * _scale).RotateAroundOrigin(_rotation);
            return _parent != null ? _parent.TransformOffsetToWorld(v) : v;
        }

        public Vector2 TransformOffsetFromWorld(Vector2 offset)
        {
            Vector2 v = _parent != null ? _parent.TransformOffsetFromWorld(offset) : offset;
            return v.RotateAroundOrigin(-(float)_rotation) / _scale;
        }

        public Direction TransformRotationToWorld(Direction rotation) => rotation + WorldRotation;

        public Direction TransformRotationFromWorld(Direction rotation) => rotation - WorldRotation;

        /// <summary>
        /// Maps a rotation in another node's space into this node's space.
        /// </summary>
        public Direction TransformRotationFrom(Direction rotation, SceneNode other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            return TransformRotationFromWorld(other.TransformRotationToWorld(rotation));
        }

        public Vector2 TransformScaleToWorld(Vector2 scale) => scale * WorldScale;

        public Vector2 TransformScaleFromWorld(Vector2 scale) => scale / WorldScale;

        public float TransformScaleToWorld(float scale) => scale * WorldUniformScale;

        public float TransformScaleFromWorld(float scale) => scale / WorldUniformScale;

        /// <summary>
        /// Maps a shape in this node's space to world space (see <see cref="TransformShapeToWorld(IShape)"/>).
        /// </summary>
        public T TransformShapeToWorld<T>(T shape) where T : struct, IShape => (T)TransformShapeToWorld((IShape)shape);

        public T TransformShapeFromWorld<T>(T shape) where T : struct, IShape => (T)TransformShapeFromWorld((IShape)shape);

        /// <summary>
        /// Maps a point, segment, circle, sector, rectangle or rotated rectangle in this node's
        /// space to world space. Circles and sectors scale by the X scale; a rectangle comes back
        /// as the box around its turned corners.
        /// </summary>
        public IShape TransformShapeToWorld(IShape shape)
        {
            return TransformShape(shape, TransformPointToWorld, TransformOffsetToWorld, TransformRotationToWorld, WorldUniformScale);
        }

        public IShape TransformShapeFromWorld(IShape shape)
        {
            return TransformShape(shape, TransformPointFromWorld, TransformOffsetFromWorld, TransformRotationFromWorld, 1f / WorldUniformScale);
        }

        internal static IShape TransformShape(IShape shape, Func<Vector2, Vector2> point, Func<Vector2, Vector2> offset, Func<Direction, Direction> rotation, float scale)
        {
            switch (shape)
            {
                case null:
                    throw new ArgumentNullException(nameof(shape));
                case Vector2 v:
                    return point(v);
                case Segment s:
                    return new Segment(point(s.Point1), point(s.Point2));
                case Circle c:
                    return new Circle(point(c.Center), c.Radius * MathF.Abs(scale));
                case Sector sc:
                    return new Sector(point(sc.Circle.Center), sc.Circle.Radius * MathF.Abs(scale), rotation(sc.Arc.NearEdge), sc.Arc.Width);
                case RotRect rr:
                {
                    // The corner the rectangle turns about moves as a point; the sides as offsets.
                    Vector2 width = offset(new Vector2(rr.Width, 0f).RotateAroundOrigin(rr.Rotation));
                    Vector2 height = offset(new Vector2(0f, rr.Height).RotateAroundOrigin(rr.Rotation));
                    return new RotRect(point(rr.Location), width.Length, height.Length, rotation(rr.Rotation));
                }
                case Rect r:
                {
                    Vector2 a = point(r.TopLeftCorner), b = point(r.TopRightCorner);
                    Vector2 c = point(r.BottomLeftCorner), d = point(r.BottomRightCorner);
                    return Rect.FromEdges(
                        MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X)), MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y)),
                        MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X)), MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y)));
                }
                default:
                    throw new NotSupportedException($"Shapes of type {shape.GetType()} cannot be transformed.");
            }
        }

        #endregion

        /// <summary>
        /// Takes this node out of its tree and disposes the components that are disposable, then
        /// the children.
        /// </summary>
        public virtual void Dispose()
        {
            if (Parent != null)
                Parent = null;
            foreach (SceneComponent component in Components)
                (component as IDisposable)?.Dispose();
            foreach (SceneNode child in _children.ToArray())
                child.Dispose();
        }

        /// <summary>
        /// A copy of this node, its components and its children (not yet in any tree).
        /// </summary>
        public SceneNode Clone()
        {
            return Clone(new Dictionary<object, object>());
        }

        internal SceneNode Clone(IDictionary<object, object> clones)
        {
            SceneNode clone = GetNewCloneableInstance();
            clones[this] = clone;
            clone.Name = Name;
            clone._selfActive = _selfActive;
            clone._location = _location;
            clone._rotation = _rotation;
            clone._scale = _scale;
            foreach (SceneComponent component in Components)
                clone.Components.Add(component.CloneComponent(clones));
            foreach (SceneNode child in _children)
                child.Clone(clones).Parent = clone;
            return clone;
        }

        /// <summary>
        /// A new, empty instance of this node's type for <see cref="Clone()"/>.
        /// </summary>
        protected virtual SceneNode GetNewCloneableInstance() => new SceneNode(Name);

        /// <summary>
        /// Whether the parent lets this node be active.
        /// </summary>
        protected virtual bool GetInitParentIsActive() => _parent != null && _parent.IsActive;

        /// <summary>
        /// Turns this node (and its subtree as far as it follows) on or off in the scene. The
        /// components of a node come on before its children and go off after them.
        /// </summary>
        internal void SetActive(bool active)
        {
            if (active == _isActive)
                return;
            if (active)
            {
                _isActive = true;
                SceneRoot root = Root!;
                foreach (SceneComponent component in Components.ToArray())
                    component.OnNodeActiveChanged(root);
                Activated?.Invoke(this, EventArgs.Empty);
                foreach (SceneNode child in _children.ToArray())
                    child.SetActive(child._selfActive);
            }
            else
            {
                foreach (SceneNode child in _children.ToArray())
                    child.SetActive(false);
                _isActive = false;
                foreach (SceneComponent component in Components.ToArray())
                    component.OnNodeActiveChanged(null);
                Deactivated?.Invoke(this, EventArgs.Empty);
            }
        }

        private void RaiseRooted()
        {
            Rooted?.Invoke(this, s_rootEventArgs);
            foreach (SceneNode child in _children.ToArray())
                child.RaiseRooted();
        }

        private void RaiseUnrooting()
        {
            foreach (SceneNode child in _children.ToArray())
                child.RaiseUnrooting();
            Unrooting?.Invoke(this, s_rootEventArgs);
        }

        private void OnLocalTransformChanged()
        {
            LocalTransformChanged?.Invoke(this, EventArgs.Empty);
            InvalidateWorldTransform();
        }

        private void InvalidateWorldTransform()
        {
            _worldValid = false;
            WorldTransformChanged?.Invoke(this, EventArgs.Empty);
            foreach (SceneNode child in _children)
                child.InvalidateWorldTransform();
        }

        private void UpdateWorldTransform()
        {
            if (_worldValid)
                return;
            if (_parent != null)
            {
                _worldTransform = _parent.WorldTransform * LocalTransform;
                _worldLocation = _parent.TransformPointToWorld(_location);
                _worldRotation = _parent.WorldRotation + (float)_rotation;
                _worldScale = _parent.WorldScale * _scale;
            }
            else
            {
                _worldTransform = LocalTransform;
                _worldLocation = _location;
                _worldRotation = _rotation;
                _worldScale = _scale;
            }
            _worldValid = true;
        }
    }
}
