using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Halfling.Performance
{
    /// <summary>
    /// Runs queued work on threads of its own, in the order it was queued. With one thread the
    /// work runs one item at a time. Each item gets the queue, so long work can check
    /// <see cref="IsAborting"/> and stop early.
    /// </summary>
    public class ThreadedTaskQueue : IDisposable
    {
        private readonly Queue<WorkItem> _queue = new Queue<WorkItem>();
        private readonly Thread[] _threads;
        private volatile bool _isAborting;
        private bool _isDisposed;

        /// <summary>
        /// Starts <paramref name="threadCount"/> background threads at the given priority.
        /// </summary>
        public ThreadedTaskQueue(int threadCount = 1, ThreadPriority priority = ThreadPriority.Normal)
        {
            if (threadCount < 1)
                throw new ArgumentOutOfRangeException(nameof(threadCount));

            _threads = new Thread[threadCount];
            for (int i = 0; i < threadCount; i++)
            {
                _threads[i] = new Thread(WorkLoop)
                {
                    IsBackground = true,
                    Priority = priority,
                    Name = nameof(ThreadedTaskQueue) + " " + i,
                };
                _threads[i].Start();
            }
        }

        /// <summary>
        /// True once the queue is disposed. Running work should check it between slow steps and
        /// stop (by throwing <see cref="TaskCanceledException"/>, which cancels its task).
        /// </summary>
        public bool IsAborting => _isAborting;

        /// <summary>
        /// Queues work whose result comes back through the task. A
        /// <see cref="OperationCanceledException"/> from the work cancels the task; any other
        /// exception faults it. Work still queued when the queue is disposed is cancelled.
        /// </summary>
        public Task<T> Run<T>(Func<ThreadedTaskQueue, T> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(new WorkItem(
                () =>
                {
                    try
                    {
                        source.TrySetResult(func(this));
                    }
                    catch (OperationCanceledException)
                    {
                        source.TrySetCanceled();
                    }
                    catch (Exception ex)
                    {
                        source.TrySetException(ex);
                    }
                },
                () => source.TrySetCanceled()));
            return source.Task;
        }

        /// <summary>
        /// Queues work with no result; see <see cref="Run{T}"/>.
        /// </summary>
        public Task Run(Action<ThreadedTaskQueue> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            return Run<bool>(ttq =>
            {
                action(ttq);
                return true;
            });
        }

        /// <summary>
        /// Queues work nobody waits for. An exception from it is dropped.
        /// </summary>
        public void Post(Action<ThreadedTaskQueue> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            Enqueue(new WorkItem(
                () =>
                {
                    try
                    {
                        action(this);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                },
                null));
        }

        /// <summary>
        /// Stops the queue without waiting; see <see cref="Dispose(bool)"/>. Safe to call from
        /// work running on the queue.
        /// </summary>
        public void Dispose()
        {
            Dispose(false);
        }

        /// <summary>
        /// Stops the queue: <see cref="IsAborting"/> turns true, work not yet started is cancelled
        /// and the threads end. With <paramref name="waitForRunningWork"/>, the call blocks until
        /// work already running has returned (not when called from the queue's own threads).
        /// </summary>
        public void Dispose(bool waitForRunningWork)
        {
            WorkItem[] cancelled;
            lock (_queue)
            {
                if (_isDisposed)
                    return;

                _isDisposed = true;
                _isAborting = true;
                cancelled = _queue.ToArray();
                _queue.Clear();
                Monitor.PulseAll(_queue);
            }

            foreach (var item in cancelled)
                item.Cancel?.Invoke();

            if (waitForRunningWork)
            {
                foreach (var thread in _threads)
                {
                    if (thread != Thread.CurrentThread)
                        thread.Join();
                }
            }
        }

        private void Enqueue(WorkItem item)
        {
            lock (_queue)
            {
                if (_isDisposed)
                {
                    item.Cancel?.Invoke();
                    return;
                }

                _queue.Enqueue(item);
                Monitor.Pulse(_queue);
            }
        }

        private void WorkLoop()
        {
            while (true)
            {
                WorkItem item;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_isDisposed)
                        Monitor.Wait(_queue);

                    if (_queue.Count == 0)
                        return;

                    item = _queue.Dequeue();
                }

                item.Execute();
            }
        }

        private readonly struct WorkItem
        {
            public readonly Action Execute;
            public readonly Action? Cancel;

            public WorkItem(Action execute, Action? cancel)
            {
                Execute = execute;
                Cancel = cancel;
            }
        }
    }
}
