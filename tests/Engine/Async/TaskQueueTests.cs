/*
 * Covers ThreadedTaskQueue, the two "until" queues and FastParallel. The threaded queue must
 * finish jobs in submission order, surface a job's exception through its task, and on
 * Dispose(false) cancel jobs not yet started while the running one finishes and sees IsAborting.
 * The until queues complete a wait once Value reaches its target, or cancel all waits together.
 * FastParallel.For must visit each index in its range exactly once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halfling.Async;
using Halfling.Performance;
using Xunit;

namespace Tests.Engine.Async;

public class TaskQueueTests
{
    [Fact]
    public async Task ThreadedTaskQueue_RunsInOrder_FaultsOnErrors_AndCancelsQueuedWorkOnDispose()
    {
        var queue = new ThreadedTaskQueue(1);
        var order = new System.Collections.Concurrent.ConcurrentQueue<int>();
        var first = queue.Run(_ => { order.Enqueue(1); return 10; });
        var second = queue.Run(_ => order.Enqueue(2));
        Assert.Equal(10, await first);
        await second;
        Assert.Equal(new[] { 1, 2 }, order.ToArray());

        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.Run<int>(_ => throw new InvalidOperationException()));

        using var started = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // Waiting on started before Dispose makes sure this job is running, so only the second one
        // is still queued; release holds the job until after Dispose, so it reads IsAborting as
        // true.
        var running = queue.Run(ttq => { started.Set(); release.Wait(); return ttq.IsAborting; });
        var queued = queue.Run(_ => 1);
        started.Wait();
        queue.Dispose(false);
        Assert.True(queued.IsCanceled);
        release.Set();
        Assert.True(await running);
        // Once disposed, the queue returns new work already cancelled.
        Assert.True(queue.Run(_ => 1).IsCanceled);
    }

    [Fact]
    public void UntilQueues_CompleteWaitsOnceTheValueReachesThem_InTargetOrder()
    {
        var ticks = new UntilIntTaskQueue();
        var far = ticks.UntilValue(5);
        // With Value still 0, a delta of 3 targets 3, so setting Value to 4 passes it while the
        // wait for 5 stays pending.
        var near = ticks.UntilDelta(3);
        // A target equal to the current value completes at once.
        var now = ticks.UntilValue(0);
        Assert.True(now.IsCompleted);

        ticks.Value = 4;
        Assert.True(near.IsCompleted);
        Assert.False(far.IsCompleted);
        ticks.Value = 5;
        Assert.True(far.IsCompleted);

        var time = new UntilDoubleTaskQueue();
        var later = time.UntilValue(2.5);
        var sooner = time.UntilValue(1.5);
        time.CancelAll();
        Assert.True(later.IsCanceled && sooner.IsCanceled);
    }

    [Fact]
    public void FastParallel_CoversEachIndexOnce_InBatches()
    {
        int saved = FastParallel.ThreadCount;
        try
        {
            foreach (int threads in new[] { 0, 3 })
            {
                FastParallel.ThreadCount = threads;
                var hits = new int[1000];
                FastParallel.For(5, 1000, (from, to, data) =>
                {
                    for (int i = from; i < to; i++)
                        Interlocked.Increment(ref ((int[])data)[i]);
                }, hits);
                Assert.All(hits.Skip(5), h => Assert.Equal(1, h));
                // Indices under the start of 5 must stay untouched.
                Assert.All(hits.Take(5), h => Assert.Equal(0, h));
            }
        }
        finally
        {
            // ThreadCount is static, so it is put back for the other tests.
            FastParallel.ThreadCount = saved;
        }
    }
}
