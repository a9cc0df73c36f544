using System;
using System.Collections.Generic;

namespace Halfling.Pathfinding
{
    /// <summary>
    /// A search over nodes of type <typeparamref name="T"/> that lists what can be reached.
    /// </summary>
    public interface IPathfinder<T>
    {
        /// <summary>
        /// Every node reachable from <paramref name="start"/> with its shortest distance, nearest
        /// first, each once. Nodes failing <paramref name="filter"/> are searched through but not
        /// returned; the search gives up after <paramref name="maxIterations"/> nodes.
        /// </summary>
        IEnumerable<(T Cell, float Distance)> FindAllShortestPaths(T start, Predicate<T> filter, int maxIterations);

        /// <summary>
        /// As the other overload, with the search steered to reach the area around
        /// <paramref name="optimizeTowards"/> early.
        /// </summary>
        IEnumerable<(T Cell, float Distance)> FindAllShortestPaths(T start, T optimizeTowards, Predicate<T> filter, int maxIterations);
    }
}
