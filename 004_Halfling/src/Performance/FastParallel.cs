using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Halfling.Performance
{
    /// <summary>
    /// Parallel loops over index ranges that hand each worker a whole batch (a from/to range)
    /// instead of one index, so per-item overhead stays low. The calling thread takes part and the
    /// call returns when every batch is done.
    /// </summary>
    public static class FastParallel
    {
        /// <summary>
        /// The number of worker threads besides the calling one; zero or less runs every loop on the
        /// calling thread. Defaults to one less than the processor count.
        /// </summary>
        public static int ThreadCount { get; set; } = Environment.ProcessorCount - 1;

        /// <summary>
        /// Runs <paramref name="action"/> over the range in batches of at least
        /// <paramref name="minBatchSize"/> items. Batches may run in any order and at the same time.
        /// </summary>
        public static void For(int fromInclusive, int toExclusive, FastParallelAction action, int minBatchSize = 1)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            Run(fromInclusive, toExclusive, minBatchSize, false, (from, to) => action(from, to));
        }

        /// <summary>
        /// Runs <paramref name="action"/> over the range in batches, passing <paramref name="data"/>
        /// to each. With <paramref name="singleThreaded"/> the whole range runs as one batch on the
        /// calling thread. <paramref name="name"/> names the loop for profiling and diagnostics.
        /// </summary>
        public static void For(int fromInclusive, int toExclusive, FastParallelDataAction action, object? data,
            bool singleThreaded = false, int? minBatchSize = null, string? name = null)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            Run(fromInclusive, toExclusive, minBatchSize ?? 1, singleThreaded, (from, to) => action(from, to, data));
        }

        private static void Run(int fromInclusive, int toExclusive, int minBatchSize, bool singleThreaded, Action<int, int> body)
        {
            int count = toExclusive - fromInclusive;
            if (count <= 0)
                return;

            int maxBatches = Math.Max(1, count / Math.Max(1, minBatchSize));
            int batches = Math.Min(maxBatches, Math.Max(0, ThreadCount) + 1);
            if (singleThreaded || batches <= 1)
            {
                body(fromInclusive, toExclusive);
                return;
            }

            // Batch b covers [from + b * count / batches, from + (b + 1) * count / batches), so the
            // batches cover the range exactly once and differ in size by at most one item.
            try
            {
                Parallel.For(0, batches, new ParallelOptions { MaxDegreeOfParallelism = batches }, b =>
                {
                    int start = fromInclusive + (int)((long)b * count / batches);
                    int end = fromInclusive + (int)((long)(b + 1) * count / batches);
                    body(start, end);
                });
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
            {
                ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw();
            }
        }
    }
}
