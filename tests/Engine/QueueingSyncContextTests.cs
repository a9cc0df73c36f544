/*
 * Checks that posted callbacks wait until HandleQueue runs, and that a callback posted during that
 * run is handled in the same call, after the one that posted it.
 */
using System.Collections.Generic;
using Halfling.Application;
using Xunit;

namespace Tests.Engine;

public class QueueingSyncContextTests
{
    [Fact]
    public void PostedWorkRunsOnlyWhenTheQueueIsHandled_IncludingWorkPostedMeanwhile()
    {
        var context = new QueueingSyncContext();
        var ran = new List<string>();
        context.Post(_ => { ran.Add("first"); context.Post(() => ran.Add("queued by first")); }, null);
        Assert.Empty(ran);

        context.HandleQueue();

        Assert.Equal(new[] { "first", "queued by first" }, ran);
    }
}
