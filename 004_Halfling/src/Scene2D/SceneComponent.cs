using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling.Scene2D
{
    /// <summary>
    /// A piece of behaviour attached to a <see cref="SceneNode"/>. While its node is active (and it
    /// is self-active) the component is active: the scene root updates, fixed-updates, draws and
    /// hands input to it, each in the order of the component's bucket, for those of
    /// <see cref="Update"/>, <see cref="FixedUpdate"/>, <see cref="Draw"/> and <see cref="Input"/>
    /// the component's type overrides.
    /// </summary>
    public abstract partial class SceneComponent : IUpdateableSceneObject, IFixedUpdateableSceneObject, IInputableSceneObject, IRenderableSceneObject
    {
        private static readonly ConcurrentDictionary<Type, Overrides> s_overrides = new ConcurrentDictionary<Type, Overrides>();

        private readonly Overrides _overrides;
        private SceneRoot? _rootNode;
        private bool _isActive;
        private bool _selfActive = true;
        private bool _updatingEnabled = true;
        private bool _fixedUpdatingEnabled = true;
        private bool _renderingEnabled = true;
        private bool _inputEnabled = true;
        private int _updateBucket;
        private int _fixedUpdateBucket;
        private int _renderBucket;
        private int _inputBucket;
        private int _renderLayer;

        // What this component is registered as in its root while active.
        private bool _inUpdateables, _inFixedUpdateables, _inInputables;
        private Rect? _renderBounds;
        private bool _inRenderables;

        protected SceneComponent()
        {
            _overrides = s_overrides.GetOrAdd(GetType(), t => new Overrides(t));
        }

        public event EventHandler<EventArgs>? Activated;
        public event EventHandler<EventArgs>? Deactivated;
        public event EventHandler<EventArgs>? Attached;
        public event EventHandler<EventArgs>? Detaching;

        /// <summary>
        /// Raised around this component's own fixed update.
        /// </summary>
        public event EventHandler<FixedUpdateEventArgs>? BeforeFixedUpdate;
        public event EventHandler<FixedUpdateEventArgs>? AfterFixedUpdate;

        /// <summary>
        /// Raised after this component's own update.
        /// </summary>
        public event EventHandler<UpdateEventArgs>? AfterUpdate;

        private SceneNode? _node;

        /// <summary>
        /// The node this component is attached to, or null. Setting it moves the component: it is
        /// removed from the components of its old node and added to those of the new one, as
        /// <see cref="SceneComponentCollection.Remove"/> and <see cref="SceneComponentCollection.Add"/> do.
        /// </summary>
        public SceneNode? Node
        {
            get => _node;
            set
            {
                if (value == _node)
                    return;
                _node?.Components.Remove(this);
                value?.Components.Add(this);
            }
        }

        /// <summary>
        /// The scene root of the node while the component is active (and during its deactivation);
        /// otherwise the root the node hangs under, if any.
        /// </summary>
        public SceneRoot? RootNode => _rootNode ?? Node?.Root;

        /// <summary>
        /// Free data for the owner of the component.
        /// </summary>
        public object? Tag { get; set; }

        public bool SelfActive
        {
            get => _selfActive;
            set
            {
                if (value == _selfActive)
                    return;
                _selfActive = value;
                OnNodeActiveChanged(Node != null && Node.IsActive ? Node.Root : null);
            }
        }

        public bool IsActive => _isActive;

        /// <summary>
        /// Whether <see cref="Update"/> runs while active.
        /// </summary>
        public bool UpdatingEnabled
        {
            get => _updatingEnabled;
            protected set => Reregister(() => _updatingEnabled = value);
        }

        public bool FixedUpdatingEnabled
        {
            get => _fixedUpdatingEnabled;
            protected set => Reregister(() => _fixedUpdatingEnabled = value);
        }

        public bool RenderingEnabled
        {
            get => _renderingEnabled;
            protected set => Reregister(() => _renderingEnabled = value);
        }

        public bool InputEnabled
        {
            get => _inputEnabled;
            protected set => Reregister(() => _inputEnabled = value);
        }

        /// <summary>
        /// Whether the component should follow the app's real-time clock rather than the scene
        /// clock (which can be paused or scaled); read by the components that keep time.
        /// </summary>
        public bool UpdateInRealTime { get; set; }

        public int UpdateBucket
        {
            get => _updateBucket;
            protected set => Reregister(() => _updateBucket = value);
        }

        public int FixedUpdateBucket
        {
            get => _fixedUpdateBucket;
            protected set => Reregister(() => _fixedUpdateBucket = value);
        }

        public int RenderBucket
        {
            get => _renderBucket;
            protected set => Reregister(() => _renderBucket = value);
        }

        public int InputBucket
        {
            get => _inputBucket;
            protected set => Reregister(() => _inputBucket = value);
        }

        /// <summary>
        /// The layer (0 to 31) this component draws on; a viewport shows the layers of its render
        /// mask.
        /// </summary>
        public int RenderLayer
        {
            get => _renderLayer;
            set
            {
                if (value < 0 || value > 31) throw new ArgumentOutOfRangeException(nameof(value));
                Reregister(() => _renderLayer = value);
            }
        }

        /// <summary>
        /// Asks the root to place this component by its render bounds again, after they changed.
        /// </summary>
        protected void SetNeedsReBound()
        {
            if (!_inRenderables)
                return;
            UnregisterRenderable();
            RegisterRenderable();
        }

        /// <summary>
        /// Runs the callback once, before the next update of the scene root.
        /// </summary>
        protected void AddOneTimePreSceneUpdateCallback(Action<SceneRoot> callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            SceneRoot root = RootNode ?? throw new InvalidOperationException("The component is not in a scene.");
            root.AddOneTimePreUpdateCallback((r, data) => callback(r));
        }

        #region Overridables

        protected virtual void Update(SceneRoot root) { }

        protected virtual void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root) { }

        protected virtual void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root) { }

        protected virtual void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) { }

        /// <summary>
        /// The world area this component draws in, used to skip drawing it when out of view; null
        /// (the default) means it is drawn whatever the view.
        /// </summary>
        protected virtual Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) => null;

        protected virtual void OnComponentAttaching(SceneNode node) { }
        protected virtual void OnComponentAttached(SceneNode node) { }
        protected virtual void OnComponentDetaching(SceneNode node) { }
        protected virtual void OnComponentDetached(SceneNode node) { }
        protected virtual void OnComponentActivated() { }
        protected virtual void OnComponentDeactivated() { }

        /// <summary>
        /// A new component like this one, for cloning its node; <paramref name="clones"/> maps the
        /// objects cloned so far to their clones.
        /// </summary>
        protected virtual SceneComponent GetClone(IDictionary<object, object> clones)
        {
            throw new NotSupportedException($"{GetType()} cannot be cloned.");
        }

        #endregion

        #region Scene interfaces

        void IUpdateableSceneObject.Update(SceneRoot root)
        {
            Update(root);
            AfterUpdate?.Invoke(this, new UpdateEventArgs(root));
        }

        void IFixedUpdateableSceneObject.FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // The root walks a copy of its list, so a component taken out earlier in the same
            // pass is still handed the step; it is no longer the root's to update.
            if (!_inFixedUpdateables)
                return;
            BeforeFixedUpdate?.Invoke(this, new FixedUpdateEventArgs(fixedUpdater, root));
            FixedUpdate(fixedUpdater, root);
            AfterFixedUpdate?.Invoke(this, new FixedUpdateEventArgs(fixedUpdater, root));
        }

        void IInputableSceneObject.Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root) => Input(worldMouseLoc, viewport, root);

        void IRenderableSceneObject.Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) => Draw(viewport, camera, root, viewRect);

        #endregion

        #region Attachment and activation

        internal void Attach(SceneNode node, Action add)
        {
            OnComponentAttaching(node);
            _node = node;
            add();
            OnComponentAttached(node);
            Attached?.Invoke(this, EventArgs.Empty);
            OnNodeActiveChanged(node.IsActive ? node.Root : null);
        }

        internal void Detach(Action remove)
        {
            SceneNode node = Node!;
            OnNodeActiveChanged(null);
            Detaching?.Invoke(this, EventArgs.Empty);
            OnComponentDetaching(node);
            remove();
            _node = null;
            OnComponentDetached(node);
        }

        /// <summary>
        /// Called by the node when it comes on (with its root) or goes off (with null).
        /// </summary>
        internal void OnNodeActiveChanged(SceneRoot? root)
        {
            bool active = root != null && _selfActive;
            if (active == _isActive)
                return;
            if (active)
            {
                _rootNode = root;
                _isActive = true;
                Register();
                OnComponentActivated();
                Activated?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                OnComponentDeactivated();
                Deactivated?.Invoke(this, EventArgs.Empty);
                Unregister();
                _isActive = false;
                _rootNode = null;
            }
        }

        internal SceneComponent CloneComponent(IDictionary<object, object> clones)
        {
            SceneComponent clone = GetClone(clones);
            clones[this] = clone;
            clone._selfActive = _selfActive;
            clone._updatingEnabled = _updatingEnabled;
            clone._fixedUpdatingEnabled = _fixedUpdatingEnabled;
            clone._renderingEnabled = _renderingEnabled;
            clone._inputEnabled = _inputEnabled;
            clone._updateBucket = _updateBucket;
            clone._fixedUpdateBucket = _fixedUpdateBucket;
            clone._renderBucket = _renderBucket;
            clone._inputBucket = _inputBucket;
            clone._renderLayer = _renderLayer;
            clone.UpdateInRealTime = UpdateInRealTime;
            return clone;
        }

        /// <summary>
        /// Changes a setting that decides the registration while taking the component out of the
        /// root's lists and putting it back.
        /// </summary>
        private void Reregister(Action change)
        {
            if (_isActive)
                Unregister();
            change();
            if (_isActive)
                Register();
        }

        private void Register()
        {
            SceneRoot root = _rootNode!;
            if (_overrides.Update && _updatingEnabled)
            {
                root.Updateables.Add(_updateBucket, this);
                _inUpdateables = true;
            }
            if (_overrides.FixedUpdate && _fixedUpdatingEnabled)
            {
                root.FixedUpdateables.Add(_fixedUpdateBucket, this);
                _inFixedUpdateables = true;
            }
            if (_overrides.Input && _inputEnabled)
            {
                root.Inputables.Add(_inputBucket, this);
                _inInputables = true;
            }
            if (_overrides.Draw && _renderingEnabled)
                RegisterRenderable();
        }

        private void Unregister()
        {
            SceneRoot root = _rootNode!;
            if (_inUpdateables)
                root.Updateables.Remove(_updateBucket, this);
            if (_inFixedUpdateables)
                root.FixedUpdateables.Remove(_fixedUpdateBucket, this);
            if (_inInputables)
                root.Inputables.Remove(_inputBucket, this);
            _inUpdateables = _inFixedUpdateables = _inInputables = false;
            if (_inRenderables)
                UnregisterRenderable();
        }

        private void RegisterRenderable()
        {
            SceneRoot root = _rootNode!;
            _renderBounds = GetRenderBounds(null!, null!, root, default);
            if (_renderBounds is Rect bounds)
                root.BoundedRenderables.Add(this, bounds, _renderLayer);
            else
                root.UnboundedRenderables.Add(this);
            _inRenderables = true;
        }

        private void UnregisterRenderable()
        {
            SceneRoot root = _rootNode!;
            if (_renderBounds is Rect bounds)
                root.BoundedRenderables.Remove(this, bounds);
            else
                root.UnboundedRenderables.Remove(this);
            _inRenderables = false;
        }

        /// <summary>
        /// Which of the scene methods a component type overrides.
        /// </summary>
        private sealed class Overrides
        {
            public readonly bool Update, FixedUpdate, Input, Draw;

            public Overrides(Type type)
            {
                Update = Overridden(type, nameof(SceneComponent.Update), typeof(SceneRoot));
                FixedUpdate = Overridden(type, nameof(SceneComponent.FixedUpdate), typeof(FixedUpdater), typeof(SceneRoot));
                Input = Overridden(type, nameof(SceneComponent.Input), typeof(Vector2), typeof(SceneViewport), typeof(SceneRoot));
                Draw = Overridden(type, nameof(SceneComponent.Draw), typeof(SceneViewport), typeof(SceneCamera), typeof(SceneRoot), typeof(RotRect));
            }

            private static bool Overridden(Type type, string name, params Type[] parameters)
            {
                MethodInfo? method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);
                return method != null && method.GetBaseDefinition().DeclaringType == typeof(SceneComponent) && method.DeclaringType != typeof(SceneComponent);
            }
        }

        #endregion
    }
}
