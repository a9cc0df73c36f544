/*
 * Hands out tasks that complete once a shared running float count reaches a target set relative to
 * the count at creation. Increment raises the count and completes the due tasks with its result,
 * and CancelAll cancels the rest, all under one lock on the queue.
 */
using Halfling.Collections;
using System;
using System.Threading.Tasks;

namespace Halfling.Async
{
    public partial class CountingFloatTaskManager<T>
    {
        public Task<T> CreateTask(float targetCount)
        {
            lock (_tasks)
            {
                // The target is absolute: with the count at 5, CreateTask(3) waits for 8, so
                // Increment(2) leaves it pending and a further Increment(1) completes it.
                var task = new CountedTask(_currentCount + targetCount);
                _tasks.Enqueue(task);

                return task.CompletionSource.Task;
            }
        }

        public void Increment(float amount, T result = default(T))
        {
            lock (_tasks)
            {
                _currentCount += amount;
                // Stops at the first peeked task whose target exceeds the count.
                while (_tasks.Count > 0 && _tasks.Peek().TargetCount <= _currentCount)
                {
                    var task = _tasks.Dequeue();
                    task.CompletionSource.SetResult(result);
                }
            }
        }

        public void CancelAll()
        {
            lock (_tasks)
            {
                while (_tasks.Count > 0)
                {
                    var task = _tasks.Dequeue();
                    task.CompletionSource.SetCanceled();
                }
            }
        }

        public CountingFloatTaskManager()
        {
            _tasks = new MinQueue<CountedTask>();
        }

        private partial class CountedTask : IComparable<CountedTask>
        {
            public CountedTask(float targetCount)
            {
                CompletionSource = new TaskCompletionSource<T>();
                TargetCount = targetCount;
            }

            public int CompareTo(CountedTask other)
            {
                // Orders tasks by absolute target.
                return TargetCount.CompareTo(other.TargetCount);
            }
        }
    }
}
