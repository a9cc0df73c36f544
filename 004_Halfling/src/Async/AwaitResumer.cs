using System.Collections.Generic;
using System.Threading.Tasks;
using Halfling.Pooling;

namespace Halfling.Async
{
    /// <summary>
    /// Used for handing out awaitable tasks that can be synchronously resumed.
    /// </summary>
    public class AwaitResumer
    {
        private readonly List<TaskCompletionSource<object?>> _completionSources = new();

        /// <summary>
        /// Returns a task that will be completed when resume is called.
        /// </summary>
        public Task UntilResumed()
        {
            // With default options, SetResult in Resume runs awaiting continuations inline on the
            // calling thread.
            var completionSource = new TaskCompletionSource<object?>();
            lock (_completionSources)
            {
                _completionSources.Add(completionSource);
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Will synchronously resume all awaiters that started waiting for this resumer.
        /// </summary>
        public void Resume()
        {
            using var resumed = TempList<TaskCompletionSource<object?>>.Alloc();

            lock (_completionSources)
            {
                if (_completionSources.Count > 0)
                {
                    resumed.AddRange(_completionSources);
                    _completionSources.Clear();
                }
            }

            foreach (var completionSource in resumed)
            {
                completionSource.SetResult(null);
            }
        }
    }
}
