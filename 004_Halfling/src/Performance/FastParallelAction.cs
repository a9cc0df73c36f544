namespace Halfling.Performance
{
    /// <summary>
    /// Processes the items from <paramref name="fromInclusive"/> up to <paramref name="toExclusive"/>,
    /// one batch of a <see cref="FastParallel"/> loop.
    /// </summary>
    public delegate void FastParallelAction(int fromInclusive, int toExclusive);

    /// <summary>
    /// <see cref="FastParallelAction"/> with the state object passed to
    /// <see cref="FastParallel.For(int, int, FastParallelDataAction, object?, bool, int?, string?)"/>,
    /// so the loop body needs no closure.
    /// </summary>
    public delegate void FastParallelDataAction(int fromInclusive, int toExclusive, object? data);
}
