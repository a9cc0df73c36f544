/*
 * Runs a fixed-timestep clock: callers add elapsed time to AccumulatedTime, and Advance moves
 * LogicalTime forward by Interval until it catches up. Each step that passes UpdateFilter runs the
 * action, bumps the awaitable counter behind UntilFixedUpdate and raises FixedUpdate.
 */
using Halfling.Async;

using System;
using System.Threading.Tasks;



namespace Halfling.Timing;



public class FixedUpdater
{
    public event EventHandler<EventArgs> FixedUpdate;

    public Time Interval { get; set; }
    public int FixedUpdateCount { get; set; }

    public Time AccumulatedTime { get; set; }
    public Time LogicalTime { get; set; }
    public Time NextLogicalTime => LogicalTime + Interval;

    public float TValue
        => Mathx.InverseLerp((float)LogicalTime, (float)NextLogicalTime, (float)AccumulatedTime);

    public Predicate<FixedUpdater> UpdateFilter { get; set; }

    readonly UntilValueTaskQueue<int> _fixedUpdateTasks = new();

    public FixedUpdater(Time interval)
    {
        Interval = interval;
    }



    public int Advance(Time deltaTime, Action action = null)
    {
        AccumulatedTime += deltaTime;
        return Advance(action);
    }

    public int Advance(Action action = null)
    {
        int count = 0;

        // Whole steps only, with any remainder carried over: with Interval 0.5, LogicalTime 0 and
        // AccumulatedTime 1.2, steps land at 0.5 and 1.0, it returns 2, and 0.2 waits for the next
        // call.
        while (NextLogicalTime <= AccumulatedTime)
        {
            LogicalTime += Interval;

            // A step the filter rejects still advances LogicalTime but fires nothing and is not
            // counted.
            if (UpdateFilter == null || UpdateFilter(this))
            {
                action?.Invoke();
                _fixedUpdateTasks.Value++;
                FixedUpdate?.Invoke(this, EventArgs.Empty);
                ++count;
                ++FixedUpdateCount;
            }
        }

        return count;
    }

    public void Reset()
    {
        // Discards the backlog of unrun steps, so the next Advance does not run them as catch-up
        // steps.
        LogicalTime = AccumulatedTime;
    }

    public Task UntilFixedUpdate(int count = 1)
    {
        return _fixedUpdateTasks.UntilDelta(count);
    }
}
