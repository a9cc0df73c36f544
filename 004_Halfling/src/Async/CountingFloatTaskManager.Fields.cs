using Halfling.Collections;
using System.Threading.Tasks;

namespace Halfling.Async
{
    /// <summary>
    /// Completes tasks when a float counter reaches their targets.
    /// </summary>
    public partial class CountingFloatTaskManager<T>
    {
        /// <summary>
        /// Waiting tasks, smallest target first. Also the lock for the queue and the count.
        /// </summary>
        private readonly MinQueue<CountedTask> _tasks;

        private float _currentCount;

        private partial class CountedTask
        {
            public readonly TaskCompletionSource<T> CompletionSource;

            /// <summary>
            /// The absolute count at which the task completes.
            /// </summary>
            public readonly float TargetCount;
        }
    }
}
