/*
 * Handles the stopping, retain counting and position callbacks that concrete sound instances
 * share. Subclasses supply the actual stopping (StopImpl) and the hand-back for reuse
 * (ReleaseToManagerImpl). Stop calls StopImpl under _lockObj only while IsStopped is false.
 * Outside the lock it then raises Stopped, completes any UntilStopped task and drops the
 * callbacks. ReleaseIfUnused is reached from both Stop and Release, and it hands the instance back
 * only when it is stopped, has no retains and has not already been handed back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Halfling.Timing;

namespace Halfling.Audio
{
    /// <summary>
    /// The shared work of sound instances: stopping once (StopImpl, then Stopped), retain counting
    /// (ReleaseToManagerImpl once stopped and released) and position callbacks.
    /// </summary>
    public abstract class BaseSoundInstance : SoundInstance
    {
        /// <summary>
        /// Guards the instance's state against the audio thread.
        /// </summary>
        protected readonly object _lockObj = new object();

        private readonly List<(Time Position, EventHandler<EventArgs> Callback, bool EveryLoop)> _positionCallbacks = new();
        private TaskCompletionSource? _stoppedTask;
        private int _retainCount;
        private bool _released;

        public override event EventHandler<EventArgs>? Stopped;

        protected BaseSoundInstance()
        {
        }

        public override void Stop()
        {
            lock (_lockObj)
            {
                if (IsStopped)
                    return;
                // Resetting the flag lets the ReleaseIfUnused at the end of this Stop hand the
                // instance back again, even if it was handed back after an earlier stop.
                _released = false;
                StopImpl();
            }

            // The handlers run outside the lock. Setting the event to null afterward means each
            // subscriber is called for one stop only.
            Stopped?.Invoke(this, EventArgs.Empty);
            Stopped = null;
            // The task is detached before it is completed, so a later UntilStopped call cannot
            // pick up this finished source.
            var stoppedTask = _stoppedTask;
            _stoppedTask = null;
            stoppedTask?.TrySetResult();

            lock (_lockObj)
                _positionCallbacks.Clear();
            ReleaseIfUnused();
        }

        public override Task UntilStopped()
        {
            lock (_lockObj)
            {
                if (IsStopped)
                    return Task.CompletedTask;
                // All waiters share one source, which is made only when someone waits.
                _stoppedTask ??= new TaskCompletionSource();
                return _stoppedTask.Task;
            }
        }

        public override void AddPositionCallback(Time position, EventHandler<EventArgs> callback, bool everyLoop = true)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            lock (_lockObj)
                _positionCallbacks.Add((position, callback, everyLoop));
        }

        public override void Retain()
        {
            lock (_lockObj)
                _retainCount++;
        }

        public override void Release()
        {
            lock (_lockObj)
            {
                // A Release without a matching Retain throws rather than taking the count below
                // zero.
                if (_retainCount <= 0)
                    throw new InvalidOperationException("The sound instance is not retained.");
                _retainCount--;
            }
            ReleaseIfUnused();
        }

        /// <summary>
        /// Calls the position callbacks whose position lies in [<paramref name="from"/>,
        /// <paramref name="to"/>); one-time callbacks are then dropped.
        /// </summary>
        protected void InvokePositionCallbacks(Time from, Time to)
        {
            List<EventHandler<EventArgs>>? due = null;
            lock (_lockObj)
            {
                for (int i = 0; i < _positionCallbacks.Count; i++)
                {
                    var (position, callback, everyLoop) = _positionCallbacks[i];
                    // The range is half-open. When calls cover back-to-back spans, a callback at
                    // exactly `to` fires on the next call, whose `from` equals this `to`, and not
                    // twice.
                    if (position >= from && position < to)
                    {
                        (due ??= new List<EventHandler<EventArgs>>()).Add(callback);
                        if (!everyLoop)
                            _positionCallbacks.RemoveAt(i--);
                    }
                }
            }
            if (due != null)
            {
                foreach (var callback in due)
                    callback(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stops the playing; called once, under the lock.
        /// </summary>
        protected abstract void StopImpl();

        /// <summary>
        /// Hands the stopped, unretained instance back to whoever reuses it.
        /// </summary>
        protected abstract void ReleaseToManagerImpl();

        private void ReleaseIfUnused()
        {
            lock (_lockObj)
            {
                // For example, an instance retained once and then stopped returns here from Stop.
                // The later Release drops the count to zero, and that call hands it back.
                if (_released || _retainCount > 0 || !IsStopped)
                    return;
                _released = true;
                ReleaseToManagerImpl();
            }
        }
    }
}
