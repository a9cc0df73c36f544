using System;
using System.Collections.Generic;
using System.Threading;
using Halfling.Async;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Network;
using Halfling.Scene2D.Collision;
using Halfling.Serialization.Binary;
using Halfling.Timing;

namespace Halfling.Scene2D
{
    public partial class SceneRoot
    {
        private readonly UntilValueTaskQueue<int> _drawTasks = new();
        private readonly UntilValueTaskQueue<int> _afterDrawTasks = new();
        private readonly UntilValueTaskQueue<int> _updateTasks = new();
        private readonly UntilValueTaskQueue<int> _afterUpdateTasks = new();
        private readonly UntilValueTaskQueue<int> _fixedUpdateTasks = new();
        private readonly UntilValueTaskQueue<int> _afterFixedUpdateTasks = new();
        private readonly UntilValueTaskQueue<int> _inputTasks = new();
        private readonly UntilValueTaskQueue<int> _afterInputTasks = new();

        private readonly Queue<(SceneDrawCallback, object?)> _preDrawCallbacks = new();
        private readonly Queue<(SceneDrawCallback, object?)> _postDrawCallbacks = new();
        private readonly Queue<(SceneUpdateCallback, object?)> _preUpdateCallbacks = new();
        private readonly Queue<(SceneUpdateCallback, object?)> _postUpdateCallbacks = new();
        private readonly Queue<(SceneFixedUpdateCallback, object?)> _preFixedUpdateCallbacks = new();
        private readonly Queue<(SceneFixedUpdateCallback, object?)> _postFixedUpdateCallbacks = new();
        private readonly Queue<(SceneInputCallback, object?)> _preInputCallbacks = new();
        private readonly Queue<(SceneInputCallback, object?)> _postInputCallbacks = new();

        private readonly Dictionary<int, CustomHandler<IUpdateableSceneObject>> _customUpdateBucketHandlers = new();
        private readonly Dictionary<int, CustomHandler<IFixedUpdateableSceneObject>> _customFixedUpdateBucketHandlers = new();
        private readonly Dictionary<int, CustomHandler<IInputableSceneObject>> _customInputBucketHandlers = new();

        // Reused between frames so that walking a bucket allocates nothing.
        private IUpdateableSceneObject[] _copiedUpdateables = Array.Empty<IUpdateableSceneObject>();
        private IFixedUpdateableSceneObject[] _copiedFixedUpdateables = Array.Empty<IFixedUpdateableSceneObject>();
        private IInputableSceneObject[] _copiedInputables = Array.Empty<IInputableSceneObject>();

        private readonly SceneBuckets<IRenderableSceneObject> _renderBuckets = new();
        private readonly List<Geo<IRenderableSceneObject, Rect>> _tempRenderables = new();

        private readonly Dictionary<NetObjectID, object> _objectsByID = new();
        private readonly Dictionary<MessengerID, SortedDictionary<int, ReadStateCallback>> _readStateCallbacks = new();
        private readonly SortedDictionary<int, WriteStateCallback> _writeStateCallbacks = new();
        private readonly Repeater _networkStateRepeater = new Repeater(Time.FromSeconds(0.05), Time.FromSeconds(0.05));
        private IChannel _stateChannel = null!;

        /// <summary>
        /// Makes a root (which is active at once) whose fixed steps last
        /// <paramref name="fixedUpdateInterval"/> seconds.
        /// </summary>
        public SceneRoot(string name, float fixedUpdateInterval = 1f / 60f) : base(name)
        {
            Clock = new Clock();
            FixedUpdater = new FixedUpdater(Time.FromSeconds(fixedUpdateInterval));
            SetActive(SelfActive);
        }

        /// <summary>
        /// The active components that update, by update bucket.
        /// </summary>
        public SceneBuckets<IUpdateableSceneObject> Updateables { get; } = new();

        public SceneBuckets<IFixedUpdateableSceneObject> FixedUpdateables { get; } = new();

        public SceneBuckets<IInputableSceneObject> Inputables { get; } = new();

        /// <summary>
        /// The active renderables with render bounds, found by the view area when drawing; an
        /// object's layer is its render layer.
        /// </summary>
        public GeoTree<IRenderableSceneObject, Rect> BoundedRenderables { get; } = new();

        /// <summary>
        /// The active renderables without render bounds, drawn whatever the view.
        /// </summary>
        public List<IRenderableSceneObject> UnboundedRenderables { get; } = new();

        /// <summary>
        /// The world shapes of the active collidees, by collision layer.
        /// </summary>
        public GeoTree<SceneCollidee, IBounded2DShape> Collidables { get; } = new();

        /// <summary>
        /// When set, a renderable is drawn only if this returns true for it (with its render
        /// bounds, or null for an unbounded one).
        /// </summary>
        public Func<IRenderableSceneObject, Rect?, bool>? CustomRenderCuller { get; set; }

        /// <summary>
        /// The thread that runs this scene (its updates, fixed updates and drawing).
        /// </summary>
        public Thread? SceneThread { get; set; }

        /// <summary>
        /// The serializer of RPC arguments, set by <see cref="InitializeNetworking"/>.
        /// </summary>
        public BinarySerializer RpcSerializer { get; private set; } = null!;
    }
}
