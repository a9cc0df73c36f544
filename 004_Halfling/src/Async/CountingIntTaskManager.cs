using Halfling.Collections;
using System;
using System.Threading.Tasks;

namespace Halfling.Async
{
    /// <summary>
    /// A handy class that generates completeable Tasks when counters reach target values.
    /// </summary>
    public class CountingIntTaskManager<T>
    {
        /// <summary>
        /// Creates a task that will "complete" when the counter reaches the target value.
        /// </summary>
        /// <param name="targetCount">A target value.</param>
        /// <returns>A task.</returns>
        public Task<T> CreateTask(int targetCount = 1)
        {
            // _tasks doubles as the lock object for every method that touches the queue or count.
            lock(_tasks)
            {
                // The target is absolute: relative to the count at creation, so with count 4 and
                // targetCount 2 the task completes once the count reaches 6. Zero or negative
                // targetCount gives a target already reached, which completes on the next
                // Increment.
                var countedTask = new CountedTask(_currentCount + targetCount);
                _tasks.Enqueue(countedTask);
                return countedTask.CompletionSource.Task;
            }
        }

        /// <summary>
        /// Increments the counter by an amount, potentially completing some waiting tasks.
        /// </summary>
        /// <param name="amount">The amount to increment the counter by.</param>
        /// <param name="result">The value to return when a task "completes."</param>
        public void Increment(int amount = 1, T result = default(T))
        {
            lock (_tasks)
            {
                _currentCount += amount;
                // Stop at the first task still above the count. MinQueue is expected to keep the
                // lowest target at the front, so later entries are never lower, e.g. targets 3, 5,
                // 9 with count 6 complete 3 and 5 and leave 9.
                while(_tasks.Count > 0 && _tasks.Peek().TargetCount <= _currentCount)
                {
                    var ct = _tasks.Dequeue();
                    // SetResult runs inside the lock; continuations that run synchronously here
                    // and call back into this manager re-enter the same lock on this thread.
                    ct.CompletionSource.SetResult(result);
                }
            }
        }

        /// <summary>
        /// Cancels all pending Tasks.
        /// </summary>
        public void CancelAll()
        {
            lock (_tasks)
            {
                while(_tasks.Count > 0)
                {
                    var ct = _tasks.Dequeue();
                    ct.CompletionSource.SetCanceled();
                }
            }
        }

        #region Helpers
        private class CountedTask : IComparable<CountedTask>
        {
            public CountedTask(int targetCount)
            {
                CompletionSource = new TaskCompletionSource<T>();
                TargetCount = targetCount;
            }

            public TaskCompletionSource<T> CompletionSource { get; }

            public int TargetCount { get; }

            /// <summary>
            /// Ordering by TargetCount is what lets MinQueue hand back the nearest target first.
            /// </summary>
            public int CompareTo(CountedTask other)
            {
                return TargetCount.CompareTo(other.TargetCount);
            }
        }
        #endregion

        /// <summary>
        /// Gets or sets the current count of the counter stored by the Task Manager.
        /// </summary>
        public int Count { get => _currentCount; set => _currentCount = value; }
        
        /// <summary>
        /// The current count.
        /// </summary>
        private int _currentCount = 0;

        /// <summary>
        /// The current set of counted tasks. Each task stores a target of the counter where it will "complete."
        /// </summary>
        private MinQueue<CountedTask> _tasks;
        
        /// <summary>
        /// Creates a <see cref="CountingIntTaskManager{T}"/>
        /// </summary>
        public CountingIntTaskManager()
        {
            _tasks = new MinQueue<CountedTask>();
        }
    }
}
