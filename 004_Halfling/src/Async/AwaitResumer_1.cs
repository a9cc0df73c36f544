using System.Collections.Generic;
using System.Threading.Tasks;
using Halfling.Pooling;

namespace Halfling.Async
{
    /// <summary>
    /// Used for handing out awaitable tasks that can be synchronously resumed.
    /// </summary>
    public class AwaitResumer<TResult>
    {
        private readonly List<TaskCompletionSource<TResult>> _completionSources = new();

        /// <summary>
        /// Returns a task that will be completed when resume is called.
        /// </summary>
        public Task<TResult> UntilResumed()
        {
            // With default options, awaiting code continues inline on the thread that calls
            // Resume, not on a separate scheduler thread.
            var completionSource = new TaskCompletionSource<TResult>();
            lock (_completionSources)
            {
                _completionSources.Add(completionSource);
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Will synchronously resume all awaiters that started waiting for this resumer.
        /// </summary>
        public void Resume(TResult result)
        {
            using var resumed = TempList<TaskCompletionSource<TResult>>.Alloc();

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
                completionSource.SetResult(result);
            }
        }
    }
}
