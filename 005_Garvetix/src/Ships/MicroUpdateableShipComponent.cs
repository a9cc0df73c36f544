/*
 * Lets a ship component take part in the simulation's microupdate pass. The component registers in
 * Sim.MicroUpdateables under its current bucket while it is active and enabled, and it is removed
 * again when it deactivates or when its bucket or enabled flag changes. Each microupdate drains
 * one-time pre callbacks, raises BeforeMicroUpdate, bumps the awaitable counter, runs the subclass
 * step, then bumps the after counter, raises AfterMicroUpdate and drains post callbacks.
 * Scene-level one-time callbacks are kept in local lists and re-registered with the sim on each
 * activation, and the list removal makes each one run once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvetix.Simulation;
using Halfling;
using Halfling.Timing;
using System.Threading;
using Halfling.Scene2D;
using Halfling.Async;
using System.Collections.Concurrent;

namespace Garvetix.Ships
{
    /// <summary>
    /// A <see cref="ShipComponent"/> that can receive microupdates.
    /// </summary>
    internal abstract class MicroUpdateableShipComponent : ShipComponent, IMicroUpdateableSimObject
    {
        public delegate void MicroUpdateCallback(FixedUpdater microUpdater, SimRoot sim);

        /// <summary>
        /// Holds all optional microupdate state. LazyInitializer creates it on first use, and each
        /// collection inside is created separately, which is why MicroUpdate null-checks every
        /// member.
        /// </summary>
        private class MicroUpdateFields
        {
            /// <summary>
            /// Scene callbacks still waiting to run, each guarded by a lock on the list itself.
            /// Removal from the list is what marks a callback as done, so re-registering it with
            /// the sim cannot make it run twice.
            /// </summary>
            public List<MicroUpdateCallback> _preSceneMicroUpdateCallbacksAdded;
            public List<MicroUpdateCallback> _postSceneMicroUpdateCallbacksAdded;
            /// <summary>
            /// The bucket this component is actually registered under, or null when it is not
            /// registered. Removal uses this value because MicroUpdateBucket may already hold a new
            /// value.
            /// </summary>
            public int? _curMicroUpdateBucket;
            /// <summary>
            /// Concurrent queues let callbacks be enqueued while MicroUpdate drains them.
            /// </summary>
            public ConcurrentQueue<MicroUpdateCallback> _preMicroUpdateCallbacks;
            public ConcurrentQueue<MicroUpdateCallback> _postMicroUpdateCallbacks;
            /// <summary>
            /// These are created once and reused, so every registration with the sim passes the
            /// same bound delegate.
            /// </summary>
            public SimMicroUpdateCallback _onScenePreMicroUpdateCallback;
            public SimMicroUpdateCallback _onScenePostMicroUpdateCallback;
            /// <summary>
            /// These counters are bumped once per microupdate, one before and one after the
            /// subclass step. UntilMicroUpdate and UntilAfterMicroUpdate hand out tasks from them.
            /// </summary>
            public UntilValueTaskQueue<int> _microUpdateTasks;
            public UntilValueTaskQueue<int> _afterMicroUpdateTasks;
            public EventHandler<MicroUpdateEventArgs> e_beforeMicroUpdate;
            public EventHandler<MicroUpdateEventArgs> e_afterMicroUpdate;
        }

        private MicroUpdateFields _muFields;

        /// <summary>
        /// Adding a handler creates _muFields. Removing one skips a null _muFields, because nothing
        /// can be subscribed there.
        /// </summary>
        public event EventHandler<MicroUpdateEventArgs> BeforeMicroUpdate
        {
            add
            {
                LazyInitializer.EnsureInitialized(ref _muFields);
                _muFields.e_beforeMicroUpdate += value;
            }
            remove
            {
                if (_muFields != null)
                    _muFields.e_beforeMicroUpdate -= value;
            }
        }

        public event EventHandler<MicroUpdateEventArgs> AfterMicroUpdate
        {
            add
            {
                LazyInitializer.EnsureInitialized(ref _muFields);
                _muFields.e_afterMicroUpdate += value;
            }
            remove
            {
                if (_muFields != null)
                    _muFields.e_afterMicroUpdate -= value;
            }
        }

        private int p_microUpdateBucket;

        /// <summary>
        /// The setter re-registers only on a real change. If the component is active and enabled,
        /// it moves to the new bucket at once.
        /// </summary>
        protected int MicroUpdateBucket
        {
            get => p_microUpdateBucket;
            set
            {
                if (value != p_microUpdateBucket)
                {
                    p_microUpdateBucket = value;
                    ReAddMicroUpdate();
                }
            }
        }

        private bool p_microUpdatingEnabled = true;

        /// <summary>
        /// Setting this to false unregisters the component. Setting it to true registers it again,
        /// but only while it is active.
        /// </summary>
        protected bool MicroUpdatingEnabled
        {
            get => p_microUpdatingEnabled;
            set
            {
                if (value != p_microUpdatingEnabled)
                {
                    p_microUpdatingEnabled = value;
                    ReAddMicroUpdate();
                }
            }
        }

        /// <summary>
        /// The returned task is tied to the counter bumped just before the subclass MicroUpdate.
        /// Its queue is created on the first call.
        /// </summary>
        public Task UntilMicroUpdate(int count = 1)
        {
            LazyInitializer.EnsureInitialized(ref _muFields);
            LazyInitializer.EnsureInitialized(ref _muFields._microUpdateTasks);
            return _muFields._microUpdateTasks.UntilDelta(count);
        }

        public Task UntilAfterMicroUpdate(int count = 1)
        {
            LazyInitializer.EnsureInitialized(ref _muFields);
            LazyInitializer.EnsureInitialized(ref _muFields._afterMicroUpdateTasks);
            return _muFields._afterMicroUpdateTasks.UntilDelta(count);
        }

        /// <summary>
        /// The order is pre callbacks, before event, counter, subclass step, after counter, after
        /// event, post callbacks. The loops dequeue until the queue is empty, so a callback that
        /// enqueues another of its kind has it run in the same pass.
        /// </summary>
        void IMicroUpdateableSimObject.MicroUpdate(FixedUpdater microUpdater, SimRoot sim)
        {
            if (_muFields != null)
            {
                if (_muFields._preMicroUpdateCallbacks != null)
                    while (_muFields._preMicroUpdateCallbacks.TryDequeue(out var callback))
                        callback(microUpdater, sim);
                _muFields.e_beforeMicroUpdate?.Invoke(this, new MicroUpdateEventArgs(microUpdater, sim));
                if (_muFields._microUpdateTasks != null)
                    _muFields._microUpdateTasks.Value++;

                MicroUpdate(microUpdater, sim);

                if (_muFields._afterMicroUpdateTasks != null)
                    _muFields._afterMicroUpdateTasks.Value++;
                _muFields.e_afterMicroUpdate?.Invoke(this, new MicroUpdateEventArgs(microUpdater, sim));
                if (_muFields._postMicroUpdateCallbacks != null)
                    while (_muFields._postMicroUpdateCallbacks.TryDequeue(out var callback))
                        callback(microUpdater, sim);
            }
            else
            {
                MicroUpdate(microUpdater, sim);

            }
        }

        protected abstract void MicroUpdate(FixedUpdater microUpdater, SimRoot sim);

        /// <summary>
        /// Subclasses supply the copy through GetCloneImpl. The bucket and flag are copied through
        /// the setters, so a differing value makes the clone call ReAddMicroUpdate, which adds it
        /// to the sim only if it is already active. Event handlers and pending callbacks are not
        /// copied.
        /// </summary>
        protected sealed override SceneComponent GetClone(IDictionary<object, object> clones)
        {
            var clone = GetCloneImpl(clones);
            clone.MicroUpdateBucket = MicroUpdateBucket;
            clone.MicroUpdatingEnabled = MicroUpdatingEnabled;
            return clone;
        }

        /// <summary>
        /// Subclasses that can be cloned override this method.
        /// </summary>
        protected virtual MicroUpdateableShipComponent GetCloneImpl(IDictionary<object, object> clones)
            => throw new NotSupportedException($"Cloning components of type '{GetType().Name}' is not supported.");

        /// <summary>
        /// The callback is recorded locally and then handed to the sim, wrapped in
        /// OnScenePreMicroUpdateCallback with the callback as custom data. If there is no sim yet,
        /// it stays only in the list until activation registers it.
        /// </summary>
        protected void AddOneTimePreSceneMicroUpdateCallback(MicroUpdateCallback callback)
        {
            LazyInitializer.EnsureInitialized(ref _muFields);
            LazyInitializer.EnsureInitialized(ref _muFields._preSceneMicroUpdateCallbacksAdded);
            lock (_muFields._preSceneMicroUpdateCallbacksAdded)
                _muFields._preSceneMicroUpdateCallbacksAdded.Add(callback);
            AddOneTimePreSceneMicroUpdateCallbackToRoot(callback);
        }

        /// <summary>
        /// Sim? skips registration when the component has no sim.
        /// </summary>
        private void AddOneTimePreSceneMicroUpdateCallbackToRoot(MicroUpdateCallback callback)
        {
            LazyInitializer.EnsureInitialized(ref _muFields._onScenePreMicroUpdateCallback, () => OnScenePreMicroUpdateCallback);
            Sim?.AddOneTimePreMicroUpdateCallback(_muFields._onScenePreMicroUpdateCallback, callback);
        }

        /// <summary>
        /// The callback runs only if the firing sim is this component's own and the component is
        /// active. Example: a callback added while active is registered once, and each reactivation
        /// registers it again, so it can be registered twice. The first firing removes it and runs
        /// it; the second firing finds nothing to remove and does nothing.
        /// </summary>
        private void OnScenePreMicroUpdateCallback(FixedUpdater microUpdater, SimRoot sim, object customData)
        {
            var callback = (MicroUpdateCallback)customData;
            if (sim == Sim && IsActive)
            {
                lock (_muFields._preSceneMicroUpdateCallbacksAdded)
                {
                    if (_muFields._preSceneMicroUpdateCallbacksAdded.Remove(callback))
                        callback(microUpdater, sim);
                }
            }
        }

        /// <summary>
        /// This mirrors the pre-scene path but uses the sim's post-microupdate hook.
        /// </summary>
        protected void AddOneTimePostSceneMicroUpdateCallback(MicroUpdateCallback callback)
        {
            LazyInitializer.EnsureInitialized(ref _muFields);
            LazyInitializer.EnsureInitialized(ref _muFields._postSceneMicroUpdateCallbacksAdded);
            lock (_muFields._postSceneMicroUpdateCallbacksAdded)
                _muFields._postSceneMicroUpdateCallbacksAdded.Add(callback);
            AddOneTimePostSceneMicroUpdateCallbackToRoot(callback);
        }

        private void AddOneTimePostSceneMicroUpdateCallbackToRoot(MicroUpdateCallback callback)
        {
            LazyInitializer.EnsureInitialized(ref _muFields._onScenePostMicroUpdateCallback, () => OnScenePostMicroUpdateCallback);
            Sim?.AddOneTimePostMicroUpdateCallback(_muFields._onScenePostMicroUpdateCallback, callback);
        }

        /// <summary>
        /// The guard and the run-once removal match OnScenePreMicroUpdateCallback.
        /// </summary>
        private void OnScenePostMicroUpdateCallback(FixedUpdater microUpdater, SimRoot sim, object customData)
        {
            var callback = (MicroUpdateCallback)customData;
            if (sim == Sim && IsActive)
            {
                lock (_muFields._postSceneMicroUpdateCallbacksAdded)
                {
                    if (_muFields._postSceneMicroUpdateCallbacksAdded.Remove(callback))
                        callback(microUpdater, sim);
                }
            }
        }

        /// <summary>
        /// Unlike the scene variant, this callback runs at the start of this component's own next
        /// MicroUpdate. It stays queued for as long as no MicroUpdate call comes.
        /// </summary>
        protected void AddOneTimePreMicroUpdateCallback(MicroUpdateCallback callback)
        {
            LazyInitializer.EnsureInitialized(ref _muFields);
            LazyInitializer.EnsureInitialized(ref _muFields._preMicroUpdateCallbacks);
            _muFields._preMicroUpdateCallbacks.Enqueue(callback);
        }

        /// <summary>
        /// The callback runs at the end of this component's own next MicroUpdate.
        /// </summary>
        protected void AddOneTimePostMicroUpdateCallback(MicroUpdateCallback callback)
        {
            LazyInitializer.EnsureInitialized(ref _muFields);
            LazyInitializer.EnsureInitialized(ref _muFields._postMicroUpdateCallbacks);
            _muFields._postMicroUpdateCallbacks.Enqueue(callback);
        }

        /// <summary>
        /// Every pending scene callback is registered with the current sim before the component
        /// adds itself to its bucket. The method is sealed, so subclasses hook in through
        /// OnShipComponentActivated.
        /// </summary>
        protected sealed override void OnComponentActivated()
        {
            if (_muFields?._preSceneMicroUpdateCallbacksAdded != null)
            {
                lock (_muFields._preSceneMicroUpdateCallbacksAdded)
                    foreach (var callback in _muFields._preSceneMicroUpdateCallbacksAdded)
                        AddOneTimePreSceneMicroUpdateCallbackToRoot(callback);
            }
            if (_muFields?._postSceneMicroUpdateCallbacksAdded != null)
            {
                lock (_muFields._postSceneMicroUpdateCallbacksAdded)
                    foreach (var callback in _muFields._postSceneMicroUpdateCallbacksAdded)
                        AddOneTimePostSceneMicroUpdateCallbackToRoot(callback);
            }
            ReAddMicroUpdate();
            OnShipComponentActivated();
        }

        protected virtual void OnShipComponentActivated()
        {
        }

        /// <summary>
        /// Pending scene callbacks stay in their lists. Firings while the component is inactive are
        /// ignored, and the next activation re-registers them.
        /// </summary>
        protected sealed override void OnComponentDeactivated()
        {
            if (_muFields._curMicroUpdateBucket != null)
            {
                Sim.MicroUpdateables.Remove(_muFields._curMicroUpdateBucket.Value, this);
                _muFields._curMicroUpdateBucket = null;
            }
            OnShipComponentDeactivated();
        }

        protected virtual void OnShipComponentDeactivated()
        {
        }

        /// <summary>
        /// The component is first removed from its recorded bucket and then added under the current
        /// one. Example: registered at 3 with the bucket then set to 4, it is removed from 3, added
        /// to 4, and 4 is recorded.
        /// </summary>
        private void ReAddMicroUpdate()
        {
            LazyInitializer.EnsureInitialized(ref _muFields);
            if (_muFields._curMicroUpdateBucket != null)
                Sim.MicroUpdateables.Remove(_muFields._curMicroUpdateBucket.Value, this);
            if (IsActive && MicroUpdatingEnabled)
            {
                _muFields._curMicroUpdateBucket = MicroUpdateBucket;
                Sim.MicroUpdateables.Add(_muFields._curMicroUpdateBucket.Value, this);
            }
            else
            {
                _muFields._curMicroUpdateBucket = null;
            }
        }
    }
}
