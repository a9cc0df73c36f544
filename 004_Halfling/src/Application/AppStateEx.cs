using System;
using System.Threading.Tasks;
using Halfling.Async;
using Halfling.Timing;

namespace Halfling.Application;

/// <summary>
/// An <see cref="AppState"/> whose Update runs in fixed steps of game-clock time rather than once
/// per frame, and whose code can await its draws.
/// </summary>
public abstract class AppStateEx : AppState
{
    /// <summary>
    /// The most steps one frame may run; a longer stall drops the backlog rather than catching up.
    /// </summary>
    private const int MaxStepsPerFrame = 5;

    private readonly FixedUpdater _fixedUpdater;
    private readonly UntilIntTaskQueue _drawCount = new UntilIntTaskQueue();

    /// <param name="fixedStep">The length of one update step, in seconds.</param>
    protected AppStateEx(float fixedStep)
    {
        _fixedUpdater = new FixedUpdater((Time)fixedStep);
    }

    /// <summary>
    /// Completes after this state has been drawn <paramref name="count"/> more times.
    /// </summary>
    public Task UntilDraw(int count = 1)
    {
        return _drawCount.UntilDelta(count);
    }

    internal override void DoUpdate(Action updateParent)
    {
        var clock = App.Clock;
        if (clock == null)
        {
            // Without an application clock there is no time to divide into steps.
            Update(updateParent);
            return;
        }

        _fixedUpdater.AccumulatedTime += clock.DeltaTime;
        if (_fixedUpdater.AccumulatedTime - _fixedUpdater.LogicalTime > _fixedUpdater.Interval * MaxStepsPerFrame)
            _fixedUpdater.LogicalTime = _fixedUpdater.AccumulatedTime - _fixedUpdater.Interval * MaxStepsPerFrame;
        _fixedUpdater.Advance(() => Update(updateParent));
    }

    internal override void DoDraw(Action drawParent)
    {
        Draw(drawParent);
        _drawCount.Value++;
    }
}
