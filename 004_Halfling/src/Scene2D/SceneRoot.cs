using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Network;
using Halfling.Network.Messages;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;
using Halfling.Serialization.Binary;
using Halfling.Timing;
using Halfling.Utilities;
namespace Halfling.Scene2D
{

    public partial class SceneRoot : SceneNode
    {
        public event EventHandler<DrawEventArgs> BeforeDraw;
        public event EventHandler<DrawEventArgs> AfterDraw;
        public event EventHandler<UpdateEventArgs> BeforeUpdate;
        public event EventHandler<UpdateEventArgs> AfterUpdate;
        public event EventHandler<FixedUpdateEventArgs> BeforeFixedUpdate;
        public event EventHandler<FixedUpdateEventArgs> AfterFixedUpdate;
        public event EventHandler<FixedUpdateEventArgs> BeforePhysicsUpdate;
        public event EventHandler<FixedUpdateEventArgs> AfterPhysicsUpdate;
        public event EventHandler<InputEventArgs> BeforeInput;
        public event EventHandler<InputEventArgs> AfterInput;
        public event EventHandler<EventArgs> NetworkingInitialized;

        #region Properties
        /// <summary>
        /// Gets the parent node to this one. SceneRoot returns null as it's always the root of the tree.
        /// Throws an InvalidOperationException if set.
        /// </summary>
        public override SceneNode Parent
        {
            // The root never has a parent, so its active state depends only on SelfActive.
            get => null;
            set => throw new InvalidOperationException("Setting the OTParentNode of a SceneRoot is not allowed.");
        }
        public override bool IsActive => SelfActive;

        /// <summary>
        /// Accesses the scene's clock.
        /// </summary>
        public Clock Clock { get; set; }

        /// <summary>
        /// Accesses an object that can be used to perform physics-style ticks at fixed intervals.
        /// </summary>
        public FixedUpdater FixedUpdater { get; }

        /// <summary>
        /// Accesses the physics world used by nodes in this scene for simulating physics.
        /// </summary>
        public World PhysicsWorld { get; set; }

        /// <summary>
        /// Gets/sets where the PhysicsWorld step will be done. If this node is not in the IFixedUpdateable list however, the physics
        /// world step will happen LAST regardless of this.
        /// </summary>
        public int PhysicsWorldBucket { get; set; }

        public AudioGroup DefaultAudioGroup { get; set; }

        #endregion

        public Messenger Messenger { get; private set; }
        public Time NetworkStateInterval
        {
            get => _networkStateRepeater.RepeatInterval;
            set
            {
                // The first and the repeat interval are both set, so the first state send waits
                // one full interval as well.
                _networkStateRepeater.InitialInterval = value;
                _networkStateRepeater.RepeatInterval = value;
            }
        }
        public ChannelObjectIDSplitter RpcObjectsSplitter { get; private set; }
        public bool IsServer { get; private set; }

        public void InitializeNetworking(Messenger messenger, IChannel rpcChannel, IChannel stateChannel, BinarySerializer rpcSerializer, bool isServer)
        {
            if (messenger == null) throw new ArgumentNullException(nameof(messenger));
            if (rpcChannel == null) throw new ArgumentNullException(nameof(rpcChannel));
            if (stateChannel == null) throw new ArgumentNullException(nameof(stateChannel));
            if (rpcSerializer == null) throw new ArgumentNullException(nameof(rpcSerializer));

            Messenger = messenger;
            RpcObjectsSplitter = new ChannelObjectIDSplitter(rpcChannel, AliasSize.Bits16);

            // on the server wrap the state channel in a reflector to automatically
            // forward data from clients
            if (isServer) _stateChannel = new ChannelReflector(stateChannel, reflectOnlyReliable: true, forwardMyMessages: true);
            else _stateChannel = stateChannel;

            RpcSerializer = rpcSerializer;
            IsServer = isServer;

            // read and write state messages
            Messenger.BeforeSendMessages += OnSendState;
            _stateChannel.MessageReceived += OnReceiveState;

            // This is raised only after Messenger, the channels and IsServer are all set, so
            // handlers can register state readers and writers.
            NetworkingInitialized?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Registers callbacks to be used for reading all state data for specified
        /// scene object id.
        /// </summary>
        public void AddStateReader(NetObjectID objectID, ReadStateCallback callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            // read state for all clients except our own
            if (Messenger.UniqueID != objectID.OwnerID)
            {
                if (!_readStateCallbacks.TryGetValue(objectID.OwnerID, out SortedDictionary<int, ReadStateCallback>? dict))
                    _readStateCallbacks.Add(objectID.OwnerID, dict = new SortedDictionary<int, ReadStateCallback>());

                // Registering the same object index twice for one owner throws.
                dict.Add(objectID.ObjectIndex, callback);
            }
        }

        /// <summary>
        /// Removes the state reader previously registered with <see cref="AddStateReader"/>
        /// </summary>
        public void RemoveStateReader(NetObjectID objectID)
        {
            // no state reading for our own client instance
            if (Messenger.UniqueID != objectID.OwnerID)
            {
                // find the sub-dictionary
                SortedDictionary<int, ReadStateCallback> dict = _readStateCallbacks[objectID.OwnerID];

                // remove the object id, throwing if it's not there
                if (!dict.Remove(objectID.ObjectIndex))
                    throw new InvalidOperationException($"The specified objectID was not registered.");
                // An owner with no readers left is removed, so its later state messages are
                // skipped in OnReceiveState.
                if (dict.Count == 0)
                    _readStateCallbacks.Remove(objectID.OwnerID);
            }
        }

        /// <summary>
        /// Registers callbacks to be used for writing state data for specified
        /// scene object id.
        /// </summary>
        public void AddStateWriter(NetObjectID objectID, WriteStateCallback callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            // write state for our own client instance
            if (Messenger.UniqueID == objectID.OwnerID)
                _writeStateCallbacks.Add(objectID.ObjectIndex, callback);
        }

        /// <summary>
        /// Removes the state writer previously registered with <see cref="AddStateWriter"/>
        /// </summary>
        public void RemoveStateWriter(NetObjectID objectID)
        {
            // no state writing for remote instances
            if (Messenger.UniqueID == objectID.OwnerID && !_writeStateCallbacks.Remove(objectID.ObjectIndex))
                throw new InvalidOperationException($"The specified objectID was not registered.");
        }

        /// <summary>
        /// Registers an arbitrary object with an OTSceneObjectID mapping. This object can later be retrieved
        /// by calling GetObjectByID with the same id. Usually this is used to add a SceneNode but it doesn't
        /// have to be.
        /// </summary>
        public void RegisterObjectID(NetObjectID id, object obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // Registering an id that is already registered throws.
            _objectsByID.Add(id, obj);
        }

        /// <summary>
        /// Unregisters an OTSceneObjectID mapping registered via RegisterObjectID.
        /// Throws a InvalidOperationException if the specified objectID is not found.
        /// </summary>
        public void UnregisterObjectID(NetObjectID id)
        {
            if (!_objectsByID.Remove(id))
                throw new InvalidOperationException($"The specified object ID '{id}' was not registered and so could not be removed.");
        }

        /// <summary>
        /// Returns the (previously registered with RegisterObjectID) object with the specified OTSceneObjectID.
        /// </summary>
        public object GetObjectByID(NetObjectID id) => _objectsByID[id];

        /// <summary>
        /// Returns the (previously registered with RegisterObjectID) object with the specified OTSceneObjectID,
        /// typecasted to T. Throws an InvalidOperationException if the object found is not of type T.
        /// </summary>
        public T GetObjectByID<T>(NetObjectID id)
        {
            object o = _objectsByID[id];
            // A null can never be stored, so a failed type test always means a wrong type, never a
            // missing object.
            if (!(o is T))
                throw new InvalidOperationException($"Expected to retrieve object of type '{typeof(T)}' but found object of type '{o.GetType()}");

            return (T)o;
        }

        /// <summary>
        /// Returns true if there is an object registered (via <see cref="RegisterObjectID"/>) for the specified id
        /// </summary>
        public bool ContainsObjectWithID(NetObjectID id) => _objectsByID.ContainsKey(id);

        /// <summary>
        /// Like <see cref="GetObjectByID"/> but returns false and null in &quot;obj&quot; is the specified objectID was not found.
        /// </summary>
        public bool TryGetObjectByID(NetObjectID id, out object obj) => _objectsByID.TryGetValue(id, out obj);

        /// <summary>
        /// Like <see cref="GetObjectByID{T}"/> but returns false and null in &quot;obj&quot; is the specified objectID was not found.
        /// </summary>
        public bool TryGetObjectByID<T>(NetObjectID id, out T obj)
        {
            if (_objectsByID.TryGetValue(id, out object? untypedObj))
            {
                if (!(untypedObj is T))
                    throw new InvalidOperationException($"Expected to retrieve object of type '{typeof(T)}' but found object of type '{untypedObj.GetType()}");

                obj = (T)untypedObj;
                return true;
            }
            else
            {
                // When nothing is found, obj is default(T), which is null for reference types.
                obj = default(T);
                return false;
            }
        }

        /// <summary>
        /// Adds a callback method that will be invoked the next time this scene
        /// renders (and directly before it does any rendering).
        /// </summary>
        public void AddOneTimePreDrawCallback(SceneDrawCallback callback, object? customData = null)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            _preDrawCallbacks.Enqueue((callback, customData));
        }

        /// <summary>
        /// Adds a callback method that will be invoked the next time this scene
        /// renders (and directly after it does the rendering).
        /// </summary>
        public void AddOneTimePostDrawCallback(SceneDrawCallback callback, object? customData = null)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            _postDrawCallbacks.Enqueue((callback, customData));
        }

        /// <summary>
        /// Adds a callback method that will be invoked the next time this scene
        /// updates (and directly before it does any updating).
        /// </summary>
        public void AddOneTimePreUpdateCallback(SceneUpdateCallback callback, object? customData = null)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            _preUpdateCallbacks.Enqueue((callback, customData));
        }

        /// <summary>
        /// Adds a callback method that will be invoked the next time this scene
        /// updates (and directly after it does the updating).
        /// </summary>
        public void AddOneTimePostUpdateCallback(SceneUpdateCallback callback, object? customData = null)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            _postUpdateCallbacks.Enqueue((callback, customData));
        }

        /// <summary>
        /// Adds a callback method that will be invoked the next time this scene
        /// _fixed_updates (and directly before it does any updating).
        /// </summary>
        public void AddOneTimePreFixedUpdateCallback(SceneFixedUpdateCallback callback, object? customData = null)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            _preFixedUpdateCallbacks.Enqueue((callback, customData));
        }

        /// <summary>
        /// Adds a callback method that will be invoked the next time this scene
        /// _fixed_updates (and directly after it does the updating).
        /// </summary>
        public void AddOneTimePostFixedUpdateCallback(SceneFixedUpdateCallback callback, object? customData = null)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            _postFixedUpdateCallbacks.Enqueue((callback, customData));
        }

        /// <summary>
        /// Adds a callback method that will be invoked the next time this scene
        /// processes input.
        /// </summary>
        public void AddOneTimePreInputCallback(SceneInputCallback callback, object? customData = null)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            _preInputCallbacks.Enqueue((callback, customData));
        }

        /// <summary>
        /// Adds a callback that will be invoked during scene node input processing.
        /// </summary>
        public void AddOneTimePostInputCallback(SceneInputCallback callback, object? customData = null)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            _postInputCallbacks.Enqueue((callback, customData));
        }

        public virtual void Draw(SceneViewport viewport, SceneCamera camera, RotRect viewRect, uint renderMask)
        {
            App.Graphics.SetFloat(BuiltinShaderConstantIDs.GameTime, (float)Clock.Time);

            // One-time callbacks are dequeued one at a time, so a callback that queues another
            // pre-draw callback sees it run in this same pass.
            while (_preDrawCallbacks.TryDequeue(out (SceneDrawCallback callback, object? data) callbackAndData))
                callbackAndData.callback(viewport, camera, this, viewRect, callbackAndData.data);

            BeforeDraw?.Invoke(this, new DrawEventArgs(viewport, camera, this, viewRect));
            // The draw counter is raised after BeforeDraw, so UntilDraw waiters resume before
            // anything is drawn.
            _drawTasks.Value++;

            // gather calls from our quad tree with all the renderables in the view rect
            BoundedRenderables.FindIntersectsWithApproximate(viewRect, _tempRenderables, renderMask);

            for (int i = 0; i < _tempRenderables.Count; i++)
            {
                var renderable = _tempRenderables[i].Object;

                if (CustomRenderCuller != null)
                    if (!CustomRenderCuller.Invoke(renderable, _tempRenderables[i].Position))
                        continue;

                _renderBuckets.Add(renderable.RenderBucket, renderable);
            }

            // The temporary list is reused every frame and must be empty before the next query.
            _tempRenderables.Clear();

            // also grab all the unbounded renderables that match the render layer(s)
            for (int i = 0; i < UnboundedRenderables.Count; i++)
            {
                var renderable = UnboundedRenderables[i];

                if (CustomRenderCuller != null)
                    if (!CustomRenderCuller.Invoke(renderable, null))
                        continue;

                // RenderLayer picks a single bit of renderMask; for example layer 3 is drawn only
                // if bit 8 is set in the mask. Bounded renderables are filtered by the quad tree
                // query instead.
                if ((1 << renderable.RenderLayer & (int)renderMask) != 0)
                    _renderBuckets.Add(renderable.RenderBucket, renderable);
            }

            // draw renderables in each bucket, in the order of the buckets
            foreach (int bucket in _renderBuckets.Keys)
                DrawForBucket(viewport, camera, viewRect, bucket);

            // Buckets are rebuilt on every draw, so they are emptied here to keep the next frame
            // from drawing stale entries.
            _renderBuckets.Clear();

            // The after-draw counter is raised before AfterDraw handlers and post-draw callbacks
            // run.
            _afterDrawTasks.Value++;
            AfterDraw?.Invoke(this, new DrawEventArgs(viewport, camera, this, viewRect));

            while (_postDrawCallbacks.TryDequeue(out (SceneDrawCallback callback, object? data) callbackAndData))
                callbackAndData.callback(viewport, camera, this, viewRect, callbackAndData.data);
        }

        public virtual void Update()
        {
            AdvanceClockTime();

            // Fixed updates run after the clock advances and before the per-frame callbacks, so an
            // Update always sees the fixed steps for this frame already done.
            DoFixedUpdates();

            // callbacks added via AddOneTimeCallback
            while (_preUpdateCallbacks.TryDequeue(out (SceneUpdateCallback callback, object? data) callbackAndData))
                callbackAndData.callback(this, callbackAndData.data);

            BeforeUpdate?.Invoke(this, new UpdateEventArgs(this));
            _updateTasks.Value++;

            // callbacks added via Schedulable
            foreach (int bucket in Updateables.Keys)
                UpdateForBucket(bucket);

            _afterUpdateTasks.Value++;
            AfterUpdate?.Invoke(this, new UpdateEventArgs(this));

            while (_postUpdateCallbacks.TryDequeue(out (SceneUpdateCallback callback, object? data) callbackAndData))
                callbackAndData.callback(this, callbackAndData.data);
        }

        public virtual void Input(Vector2 worldMouseLoc, SceneViewport viewport)
        {
            // callbacks added via AddOneTimeCallback
            while (_preInputCallbacks.TryDequeue(out (SceneInputCallback callback, object? data) callbackAndData))
                callbackAndData.callback(worldMouseLoc, this, callbackAndData.data);

            BeforeInput?.Invoke(this, new InputEventArgs(worldMouseLoc, viewport, this));
            _inputTasks.Value++;

            // callbacks added via Schedulable
            foreach (int bucket in Inputables.Keys)
                InputForBucket(worldMouseLoc, viewport, bucket);

            _afterInputTasks.Value++;
            AfterInput?.Invoke(this, new InputEventArgs(worldMouseLoc, viewport, this));

            while (_postInputCallbacks.TryDequeue(out (SceneInputCallback callback, object? data) callbackAndData))
                callbackAndData.callback(worldMouseLoc, this, callbackAndData.data);
        }

        public void SetCustomUpdateBucketHandler(int bucket, CustomHandler<IUpdateableSceneObject>? handler)
        {
            // A null handler removes the custom handler, so that bucket goes back to calling each
            // object in turn.
            if (handler != null)
                _customUpdateBucketHandlers[bucket] = handler;
            else _customUpdateBucketHandlers.Remove(bucket);
        }

        public void SetCustomFixedUpdateBucketHandler(int bucket, CustomHandler<IFixedUpdateableSceneObject>? handler)
        {
            if (handler != null)
                _customFixedUpdateBucketHandlers[bucket] = handler;
            else _customFixedUpdateBucketHandlers.Remove(bucket);
        }

        public void SetCustomInputBucketHandler(int bucket, CustomHandler<IInputableSceneObject>? handler)
        {
            if (handler != null)
                _customInputBucketHandlers[bucket] = handler;
            else _customInputBucketHandlers.Remove(bucket);
        }

        /// <summary>
        /// Sleeps the async task (without blocking) until <paramref name="count"/> number of
        /// scene inputs happen.
        /// </summary>
        public Task UntilInput(int count = 1)
        {
            // The returned task completes after count more input passes, counted from the time of
            // this call.
            return _inputTasks.UntilDelta(count);
        }

        /// <summary>
        /// Sleeps the async task (without blocking) until <paramref name="count"/> number of
        /// scene after-inputs happen.
        /// </summary>
        public Task UntilAfterInput(int count = 1)
        {
            return _afterInputTasks.UntilDelta(count);
        }

        /// <summary>
        /// Sleeps the async task (without blocking) until <paramref name="count"/> number of
        /// scene draws happen.
        /// </summary>
        public Task UntilDraw(int count = 1)
        {
            return _drawTasks.UntilDelta(count);
        }

        /// <summary>
        /// Sleeps the async task (without blocking) until <paramref name="count"/> number of
        /// scene after-draws happen.
        /// </summary>
        public Task UntilAfterDraw(int count = 1)
        {
            return _afterDrawTasks.UntilDelta(count);
        }

        /// <summary>
        /// Sleeps the async task (without blocking) until <paramref name="count"/> number of
        /// scene updates happen.
        /// </summary>
        public Task UntilUpdate(int count = 1)
        {
            return _updateTasks.UntilDelta(count);
        }

        /// <summary>
        /// Sleeps the async task (without blocking) until <paramref name="count"/> number of
        /// scene after-updates happen.
        /// </summary>
        public Task UntilAfterUpdate(int count = 1)
        {
            return _afterUpdateTasks.UntilDelta(count);
        }

        /// <summary>
        /// Sleeps the async task (without blocking) until <paramref name="count"/> number of
        /// scene fixed updates happen.
        /// </summary>
        public Task UntilFixedUpdate(int count = 1)
        {
            return _fixedUpdateTasks.UntilDelta(count);
        }

        /// <summary>
        /// Sleeps the async task (without blocking) until <paramref name="count"/> number of
        /// scene after fixed updates happen.
        /// </summary>
        public Task UntilAfterFixedUpdate(int count = 1)
        {
            return _afterFixedUpdateTasks.UntilDelta(count);
        }

        [Conditional("DEBUG")]
        public void AssertOnSceneThread()
        {
        }

        protected virtual void AdvanceClockTime()
        {
            // The scene clock moves by the app's frame delta. Overriding this lets a scene run
            // slower, faster or paused.
            Clock.Advance(App.Clock.DeltaTime);
        }

        protected virtual void DrawForBucket(SceneViewport viewport, SceneCamera camera, RotRect viewRect, int bucket)
        {
            var renderables = _renderBuckets.GetBucket(bucket);

            // sort renderables in each bucket by object identity in order to achieve batching
            renderables.Sort((IRenderableSceneObject o1, IRenderableSceneObject o2) =>
            {
                // This comparer puts instances with equal identity hashes next to each other. The
                // subtraction can overflow on hashes far apart, so the order is only a grouping,
                // not a strict ordering.
                return RuntimeHelpers.GetHashCode(o1) - RuntimeHelpers.GetHashCode(o2);
            });

            int count = renderables.Count;
            for (int i = 0; i < count; i++)
            {
                renderables[i].Draw(viewport, camera, this, viewRect);
            }
        }

        protected virtual void UpdateForBucket(int bucket)
        {
            var updateables = Updateables.GetBucket(bucket);

            int count = updateables.Count;
            // The copy lets an updateable add or remove objects in this bucket while the loop
            // runs, without changing the list being walked.
            Util.EnsureCapacity(ref _copiedUpdateables, count, false, 2f);
            updateables.CopyTo(_copiedUpdateables);

            if (_customUpdateBucketHandlers.TryGetValue(bucket, out CustomHandler<IUpdateableSceneObject>? handler)) handler(_copiedUpdateables, 0, count);
            else
            {
                for (int i = 0; i < count; i++)
                    _copiedUpdateables[i].Update(this);
            }

            // The copy is cleared so the reused array does not keep objects alive after they leave
            // the scene.
            Array.Clear(_copiedUpdateables, 0, count);
        }

        protected virtual void InputForBucket(Vector2 worldMouseLoc, SceneViewport viewport, int bucket)
        {
            var inputables = Inputables.GetBucket(bucket);

            int count = inputables.Count;
            // Same copy-then-walk rule as the update buckets: inputables may change the bucket
            // while they run.
            Util.EnsureCapacity(ref _copiedInputables, count, false, 2f);
            inputables.CopyTo(_copiedInputables);

            if (_customInputBucketHandlers.TryGetValue(bucket, out CustomHandler<IInputableSceneObject>? handler)) handler(_copiedInputables, 0, count);
            else
            {
                for (int i = 0; i < count; i++)
                    _copiedInputables[i].Input(worldMouseLoc, viewport, this);
            }

            // Clearing drops the references held by the shared buffer after input handling.
            Array.Clear(_copiedInputables, 0, count);
        }

        protected virtual void DoFixedUpdates()
        {
            // The fixed updater is given the scene clock's time so that the number of fixed steps
            // follows the scene clock and not the app clock.
            FixedUpdater.AccumulatedTime = Clock.Time;
            FixedUpdater.Advance(FixedUpdate);
        }

        protected virtual void FixedUpdate()
        {
            // callbacks added via AddOneTimeCallback
            while (_preFixedUpdateCallbacks.TryDequeue(out (SceneFixedUpdateCallback callback, object? data) callbackAndData))
                callbackAndData.callback(FixedUpdater, this, callbackAndData.data);

            BeforeFixedUpdate?.Invoke(this, new FixedUpdateEventArgs(FixedUpdater, this));
            _fixedUpdateTasks.Value++;

            // callbacks added via Schedulable
            bool didPhysicsUpdate = false;
            foreach (int bucket in FixedUpdateables.Keys)
            {
                if (!didPhysicsUpdate && PhysicsWorld != null && bucket >= PhysicsWorldBucket)
                {
                    UpdatePhysics();
                    didPhysicsUpdate = true;
                }

                // The physics step can remove the last object of a bucket, so the key is checked
                // again before that bucket is handed out.
                if (FixedUpdateables.ContainsKey(bucket)) // updateable nodes may have been removed during the physics update step
                    FixedUpdateForBucket(bucket);
            }

            // No bucket reached PhysicsWorldBucket, or there were no fixed updateables at all, so
            // physics still steps once, after every bucket.
            if (!didPhysicsUpdate && PhysicsWorld != null)
                UpdatePhysics();

            _afterFixedUpdateTasks.Value++;
            AfterFixedUpdate?.Invoke(this, new FixedUpdateEventArgs(FixedUpdater, this));

            while (_postFixedUpdateCallbacks.TryDequeue(out (SceneFixedUpdateCallback callback, object? data) callbackAndData))
                callbackAndData.callback(FixedUpdater, this, callbackAndData.data);
        }

        protected virtual void FixedUpdateForBucket(int bucket)
        {
            var updateables = FixedUpdateables.GetBucket(bucket);

            int count = updateables.Count;
            // Same copy-then-walk rule as the update buckets: fixed updateables may change the
            // bucket while they run.
            Util.EnsureCapacity(ref _copiedFixedUpdateables, count, false, 2f);
            updateables.CopyTo(_copiedFixedUpdateables);

            if (_customFixedUpdateBucketHandlers.TryGetValue(bucket, out CustomHandler<IFixedUpdateableSceneObject>? handler)) handler(_copiedFixedUpdateables, 0, count);
            else
            {
                for (int i = 0; i < count; i++)
                    _copiedFixedUpdateables[i].FixedUpdate(FixedUpdater, this);
            }

            // Clearing drops the references held by the shared buffer after this fixed step.
            Array.Clear(_copiedFixedUpdateables, 0, count);
        }

        protected virtual void OnSendState(object sender, EventArgs e)
        {
            // State is sent at most once per NetworkStateInterval, even though this handler runs
            // every time messages are sent.
            if (!_networkStateRepeater.Tick(Messenger.ClockTime))
                return;

            // register for state only on the local object
            if (_writeStateCallbacks.Count > 0)
            {
                // create the state message
                using (var stateMsg = MessageData.Alloc(0))
                {
                    BinaryWriter writer = stateMsg.GetWriter(true);

                    // aggregate all the state writers
                    foreach (WriteStateCallback callback in _writeStateCallbacks.Values)
                        callback(writer);

                    // send the state message
                    _stateChannel.SendMessage(stateMsg, TransmitMode.Unreliable, 0, null);
                }
            }
        }

        protected virtual void OnReceiveState(object sender, MessageReceivedEventArgs e)
        {
            // This assumes every state message carries a sender ID; reading Value throws when it
            // is null.
            MessengerID senderID = e.Message.SenderID.Value;

            // NOTE: state from a client that has no registered state readers
            //       (i.e. it doesn't have any network objects of it's own) is skipped.
            if (!_readStateCallbacks.TryGetValue(senderID, out SortedDictionary<int, ReadStateCallback>? callbacks))
                return;

            BinaryReader reader = e.Message.Data.GetReader(true);

            // read state using the registered readers
            foreach (ReadStateCallback callback in callbacks.Values)
                callback(reader);
        }

        protected virtual void UpdatePhysics()
        {
            BeforePhysicsUpdate?.Invoke(this, new FixedUpdateEventArgs(FixedUpdater, this));

            // The world steps by the fixed interval, not by the frame time, so the simulation
            // stays at the same rate when frames vary.
            PhysicsWorld.Step((float)FixedUpdater.Interval);

            AfterPhysicsUpdate?.Invoke(this, new FixedUpdateEventArgs(FixedUpdater, this));
        }

        /// <summary>
        /// The root has no parent whose active state could turn it off.
        /// </summary>
        protected override bool GetInitParentIsActive() => true;

        protected override SceneNode GetNewCloneableInstance()
        {
            return new SceneRoot("unnamed root", 0.016666f);
        }
    }
}
