/*
 * Holds callbacks posted from any thread in a concurrent queue and runs them in posting order on
 * whichever thread calls HandleQueue. Nothing runs until that call, so the owner must call it
 * regularly.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Halfling.Application;

public class QueueingSyncContext : SynchronizationContext
{
    private readonly ConcurrentQueue<PostInfo> _queue = new ConcurrentQueue<PostInfo>();

    public override void Post(SendOrPostCallback d, object state)
    {
        this._queue.Enqueue(new PostInfo(d, state));
    }

    public void Post(Action action)
    {
        this._queue.Enqueue(new PostInfo(action));
    }

    public void HandleQueue()
    {
        // Keeps dequeuing until the queue is empty, so callbacks queued by a running callback also
        // run within this same call.
        while (this._queue.TryDequeue(out var result))
            result.Call();
    }

    private readonly struct PostInfo
    {
        private readonly Delegate _callback;
        private readonly object   _state;

        public PostInfo(SendOrPostCallback callback, object state)
        {
            this._callback = callback;
            this._state    = state;
        }
        
        public PostInfo(Action callback)
        {
            this._callback = callback;
            this._state    = null;
        }

        public void Call()
        {
            // The type test picks the call form: a SendOrPostCallback receives its stored state,
            // and anything else must be an Action.
            if (this._callback is SendOrPostCallback sendOrPostCallback)
                sendOrPostCallback(this._state);
            else
                ((Action)this._callback)();
        }
    }
}
