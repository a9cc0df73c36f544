/*
 * Finds least-cost routes over a graph whose neighbours, step costs and distance estimates come
 * from `_nodeProvider`, using a priority queue of `OpenNode` entries. Single-target queries run an
 * A* search that stops once the target is closed, while the all-paths queries yield every node as
 * it is closed. Every query shares the same open, closed, distance and parent state, and the start
 * sequence and target of the last run are recorded. When `EnableCaching` is on and the start
 * sequence matches, a later call reuses that state instead of searching again, so results depend
 * on the order of earlier calls until `ClearCache` runs.
 */
using Halfling.Pathfinding;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Pathfinding
{
    public partial class AStarPathfinder<TNode>
    {
        /// <summary>
        /// Wraps the single start in a one-element sequence. Returns the cost to `end`, or positive
        /// infinity if it was not reached. Nodes are added to `path` from start to end only when a
        /// finite cost is found.
        /// </summary>
        public float FindShortestPath(TNode start, TNode end, ICollection<TNode> path, int maxIterations = int.MaxValue)
        {
            if (start is null)
            {
                throw new ArgumentNullException(nameof(start));
            }
            if (end is null)
            {
                throw new ArgumentNullException(nameof(end));
            }

            var distance = FindNodeDistance(Enumerable.Repeat(start, 1), end, maxIterations);
            if (path is not null && !float.IsPositiveInfinity(distance))
            {
                ReconstructPath(_cameFrom, end, path);
            }

            return distance;
        }

        /// <summary>
        /// The returned cost is measured from whichever start reaches `end` most cheaply. The cache
        /// test compares starts in order, so [A, B] after [B, A] counts as a new start and the
        /// search begins again.
        /// </summary>
        public float FindShortestPath(IEnumerable<TNode> start, TNode end, ICollection<TNode> path, int maxIterations = int.MaxValue)
        {
            if (start is null)
            {
                throw new ArgumentNullException(nameof(start));
            }
            if (end is null)
            {
                throw new ArgumentNullException(nameof(end));
            }

            var distance = FindNodeDistance(start, end, maxIterations);
            if (path is not null && !float.IsPositiveInfinity(distance))
            {
                ReconstructPath(_cameFrom, end, path);
            }
            
            return distance;
        }

        /// <summary>
        /// This wrapper is not an iterator, so the null check throws at once. The search itself
        /// runs only as the caller enumerates, and stopping early leaves the partly explored state
        /// behind for the next call.
        /// </summary>
        public IEnumerable<(TNode node, float distance)> FindAllShortestPaths(TNode start, Predicate<TNode>? filter = null, int maxIterations = int.MaxValue)
        {
            if (start is null)
            {
                throw new ArgumentNullException(nameof(start));
            }

            return FindAllNodeDistancePairs(Enumerable.Repeat(start, 1), filter, maxIterations);
        }

        public IEnumerable<(TNode node, float distance)> FindAllShortestPaths(IEnumerable<TNode> start, Predicate<TNode>? filter = null, int maxIterations = int.MaxValue)
        {
            if (start is null)
            {
                throw new ArgumentNullException(nameof(start));
            }

            return FindAllNodeDistancePairs(start, filter, maxIterations);
        }

        /// <summary>
        /// Like the overload above, but the nodes are visited in order of distance plus the
        /// estimate towards `optimizeTowards`, so nodes nearer that target come out earlier.
        /// </summary>
        public IEnumerable<(TNode node, float distance)> FindAllShortestPaths(TNode start, TNode optimizeTowards,
            Predicate<TNode>? filter = null, int maxIterations = int.MaxValue)
        {
            if (start is null)
            {
                throw new ArgumentNullException(nameof(start));
            }
            if (optimizeTowards is null)
            {
                throw new ArgumentNullException(nameof(optimizeTowards));
            }

            return FindAllNodeDistancePairs(Enumerable.Repeat(start, 1), optimizeTowards, filter, maxIterations);
        }

        public IEnumerable<(TNode node, float distance)> FindAllShortestPaths(IEnumerable<TNode> start, TNode optimizeTowards,
            Predicate<TNode>? filter = null, int maxIterations = int.MaxValue)
        {
            if (start is null)
            {
                throw new ArgumentNullException(nameof(start));
            }
            if (optimizeTowards is null)
            {
                throw new ArgumentNullException(nameof(optimizeTowards));
            }

            return FindAllNodeDistancePairs(start, optimizeTowards, filter, maxIterations);
        }

        /// <summary>
        /// Drops all search state, so the next query of any kind starts from its start nodes
        /// however `EnableCaching` is set.
        /// </summary>
        public void ClearCache()
        {
            _closed.Clear();
            _openQueue.Clear();
            _open.Clear();
            _distancesFromStart.Clear();
            _cameFrom.Clear();
            _prevStart.Clear();
            _hasPrevStart = false;
            _prevEnd = default!;
            _hasPrevEnd = false;
        }

        /// <summary>
        /// Returns the cost to `end`, or positive infinity. On a cache hit it continues the earlier
        /// search, so a run cut short by `maxIterations` can be resumed by calling again with the
        /// same start.
        /// </summary>
        protected float FindNodeDistance(IEnumerable<TNode> start, TNode end, int maxIterations)
        {
            DidReachMaxIterations = false;

            // The cached state is discarded when caching is off, when no search has run yet, or
            // when the start sequence differs from the previous one.
            if (!EnableCaching || !_hasPrevStart || !start.SequenceEqual(_prevStart))
            {
                _closed.Clear();
                _openQueue.Clear();
                _open.Clear();
                _distancesFromStart.Clear();
                _cameFrom.Clear();
                _prevStart.Clear();
                _hasPrevStart = true;
                _prevEnd = end;
                _hasPrevEnd = true;

                // Each start has a distance of 0, so its queue priority is just the scaled
                // estimate to `end`.
                foreach (var node in start)
                {
                    _prevStart.Add(node);
                    _openQueue.Enqueue(new OpenNode(node, EstimateDistanceBetween(node, end)));
                    _open.Add(node);
                    _distancesFromStart[node] = 0;
                }
            }
            else
            {
                // `end` was already closed by an earlier run, so its stored distance is returned
                // with no further search.
                if (_closed.Contains(end)) 
                {
                    return _distancesFromStart[end];
                }

                // Queue priorities include the estimate towards the old target, so they are
                // recomputed for the new `end` from each open node's stored distance. This also
                // runs after an all-paths query, which leaves `_hasPrevEnd` false.
                if (!_hasPrevEnd || !_prevEnd.Equals(end))
                {
                    _openQueue.Clear();

                    foreach (var node in _open)
                    {
                        var estDist = EstimateDistanceBetween(node, end);
                        var totalEstCost = estDist + _distancesFromStart[node];
                        var onode = new OpenNode(node, totalEstCost);
                        _openQueue.Enqueue(onode);
                    }

                    _prevEnd = end;
                    _hasPrevEnd = true;
                }
            }
            
            // Each pass closes one node. `maxIterations` caps these passes, not the number of
            // neighbours looked at.
            for (int i = 0; i < maxIterations && _openQueue.Count > 0; i++)
            {
                var currentOpenNode = _openQueue.Dequeue();
                var current = currentOpenNode.Node;
                _open.Remove(current);
                _closed.Add(current);

                // A neighbour that is already closed is skipped and never reopened.
                foreach (var nbr in _nodeProvider.GetAdjacentNodes(current))
                {
                    if (!_closed.Contains(nbr))
                    {
                        // Tentative distance: the current node's stored distance plus the step
                        // cost from the provider.
                        var newDistToNbr = _distancesFromStart[current] + _nodeProvider.GetDistanceBetween(current, nbr);
                        if (!_open.Contains(nbr))
                        {
                            var estDist = EstimateDistanceBetween(nbr, end);
                            var totalEstCost = estDist + newDistToNbr;
                            var onode = new OpenNode(nbr, totalEstCost);
                            _openQueue.Enqueue(onode);
                            _open.Add(nbr);
                            _distancesFromStart[nbr] = newDistToNbr;
                            _cameFrom[nbr] = current;
                        }
                        else if (newDistToNbr < _distancesFromStart[nbr])
                        {
                            var estDist = EstimateDistanceBetween(nbr, end);
                            var totalEstCost = estDist + newDistToNbr;
                            var match = nbr;
                            // Queue entries cannot be changed in place, so the old entry is
                            // removed before the cheaper one goes in. Without this, the node would
                            // be dequeued twice.
                            _openQueue.RemoveWhere(onode => onode.Node.Equals(match));
                            var onode = new OpenNode(nbr, totalEstCost);
                            _openQueue.Enqueue(onode);
                            _distancesFromStart[nbr] = newDistToNbr;
                            _cameFrom[nbr] = current;
                        }
                    }
                }

                // The target is checked only after its neighbours are queued, so it ends up closed
                // with the search state still consistent, and a repeat query for it takes the
                // shortcut above.
                if (current.Equals(end))
                {
                    // This is the queue priority: distance plus the scaled estimate from `end` to
                    // itself. For example, a distance of 7 and an estimate of 0 give 7.
                    return currentOpenNode.TotalEstimatedCost;
                }
            }

            // True only when the budget ran out with nodes still open. An empty queue means `end`
            // cannot be reached from the start nodes.
            DidReachMaxIterations = _openQueue.Count > 0;
            return float.PositiveInfinity;
        }

        /// <summary>
        /// A uniform-cost search from `start` that yields each node and its distance as it is
        /// closed, filtered by `filter`. It is a lazy iterator, so even the reset of
        /// `DidReachMaxIterations` waits for the first `MoveNext`.
        /// </summary>
        protected IEnumerable<(TNode node, float distance)> FindAllNodeDistancePairs(IEnumerable<TNode> start, Predicate<TNode>? filter, int maxIterations)
        {
            DidReachMaxIterations = false;

            // The cache test ignores any previous target, because this search has none.
            if (!EnableCaching || !_hasPrevStart || !start.SequenceEqual(_prevStart))
            {
                _closed.Clear();
                _openQueue.Clear();
                _open.Clear();
                _distancesFromStart.Clear();
                _cameFrom.Clear();
                _prevStart.Clear();
                _hasPrevStart = true;
                // Clearing `_hasPrevEnd` records that queue priorities are plain distances with no
                // estimate, which tells a later target search to recompute them.
                _hasPrevEnd = false;

                foreach (var node in start)
                {
                    _prevStart.Add(node);
                    // With no estimate added, a start's priority is its distance, 0.
                    _openQueue.Enqueue(new OpenNode(node, 0));
                    _open.Add(node);
                    _distancesFromStart[node] = 0;
                }
            }
            else
            {
                // On a cache hit, nodes closed earlier are yielded first with their stored
                // distances, and they do not count towards `maxIterations`.
                foreach (var closedNode in _closed)
                {
                    if (filter is null || filter(closedNode))
                    {
                        yield return (closedNode, _distancesFromStart[closedNode]);
                    }
                }

                // The queue still holds priorities that include an estimate towards an earlier
                // target, so it is rebuilt with plain distances.
                if (_hasPrevEnd)
                {
                    _openQueue.Clear();

                    foreach (var node in _open)
                    {
                        var onode = new OpenNode(node, _distancesFromStart[node]);
                        _openQueue.Enqueue(onode);
                    }

                    _hasPrevEnd = false;
                }
            }
            
            for (int i = 0; i < maxIterations && _openQueue.Count > 0; i++)
            {
                var currentOpenNode = _openQueue.Dequeue();
                var current = currentOpenNode.Node;
                _open.Remove(current);
                _closed.Add(current);

                foreach (var nbr in _nodeProvider.GetAdjacentNodes(current))
                {
                    if (!_closed.Contains(nbr))
                    {
                        // As in the target search: the stored distance of `current` plus the step
                        // cost.
                        var newDistToNbr = _distancesFromStart[current] + _nodeProvider.GetDistanceBetween(current, nbr);
                        if (!_open.Contains(nbr))
                        {
                            var onode = new OpenNode(nbr, newDistToNbr);
                            _openQueue.Enqueue(onode);
                            _open.Add(nbr);
                            _distancesFromStart[nbr] = newDistToNbr;
                            _cameFrom[nbr] = current;
                        }
                        else if (newDistToNbr < _distancesFromStart[nbr])
                        {
                            var match = nbr;
                            _openQueue.RemoveWhere(onode => onode.Node.Equals(match));
                            var onode = new OpenNode(nbr, newDistToNbr);
                            _openQueue.Enqueue(onode);
                            _distancesFromStart[nbr] = newDistToNbr;
                            _cameFrom[nbr] = current;
                        }
                    }
                }

                if (filter is null || filter(current))
                {
                    // Here the priority is the distance itself, so it is yielded directly.
                    yield return (current, currentOpenNode.TotalEstimatedCost);
                }
            }

            // This runs only if the caller enumerates to the end.
            DidReachMaxIterations = _openQueue.Count > 0;
        }

        /// <summary>
        /// A search from `start` guided by the estimate towards `optimizeTowards`, yielding each
        /// closed node that passes `filter` together with its distance.
        /// </summary>
        protected IEnumerable<(TNode node, float distance)> FindAllNodeDistancePairs(IEnumerable<TNode> start, TNode optimizeTowards, Predicate<TNode>? filter, int maxIterations)
        {
            DidReachMaxIterations = false;

            // Unlike the plain overload, the cache is kept only if the previous target also equals
            // `optimizeTowards`. Otherwise the queue priorities would point at a different target.
            if (!EnableCaching || !_hasPrevStart || !_hasPrevEnd || !start.SequenceEqual(_prevStart) || !optimizeTowards.Equals(_prevEnd))
            {
                _closed.Clear();
                _openQueue.Clear();
                _open.Clear();
                _distancesFromStart.Clear();
                _cameFrom.Clear();
                _prevStart.Clear();
                _hasPrevStart = true;
                _prevEnd = optimizeTowards;
                _hasPrevEnd = true;

                foreach (var node in start)
                {
                    _prevStart.Add(node);
                    // Start priorities are the scaled estimate alone, since their distance is 0.
                    _openQueue.Enqueue(new OpenNode(node, EstimateDistanceBetween(node, optimizeTowards)));
                    _open.Add(node);
                    _distancesFromStart[node] = 0;
                }
            }
            else
            {
                // Nodes closed by earlier runs are yielded first with their stored distances.
                foreach (var closedNode in _closed)
                {
                    if (filter is null || filter(closedNode))
                    {
                        yield return (closedNode, _distancesFromStart[closedNode]);
                    }
                }

                if (!_hasPrevEnd || !_prevEnd.Equals(optimizeTowards))
                {
                    _openQueue.Clear();

                    foreach (var node in _open)
                    {
                        var estDist = EstimateDistanceBetween(node, optimizeTowards);
                        var totalEstCost = estDist + _distancesFromStart[node];
                        var onode = new OpenNode(node, totalEstCost);
                        _openQueue.Enqueue(onode);
                    }

                    _prevEnd = optimizeTowards;
                    _hasPrevEnd = true;
                }
            }
            
            for (int i = 0; i < maxIterations && _openQueue.Count > 0; i++)
            {
                var currentOpenNode = _openQueue.Dequeue();
                var current = currentOpenNode.Node;
                _open.Remove(current);
                _closed.Add(current);

                foreach (var nbr in _nodeProvider.GetAdjacentNodes(current))
                {
                    if (!_closed.Contains(nbr))
                    {
                        var newDistToNbr = _distancesFromStart[current] + _nodeProvider.GetDistanceBetween(current, nbr);
                        if (!_open.Contains(nbr))
                        {
                            var estDist = EstimateDistanceBetween(nbr, optimizeTowards);
                            var totalEstCost = estDist + newDistToNbr;
                            var onode = new OpenNode(nbr, totalEstCost);
                            _openQueue.Enqueue(onode);
                            _open.Add(nbr);
                            _distancesFromStart[nbr] = newDistToNbr;
                            _cameFrom[nbr] = current;
                        }
                        else if (newDistToNbr < _distancesFromStart[nbr])
                        {
                            var estDist = EstimateDistanceBetween(nbr, optimizeTowards);
                            var totalEstCost = estDist + newDistToNbr;
                            var match = nbr;
                            // Removes the stale queue entry for the same reason as in
                            // `FindNodeDistance`.
                            _openQueue.RemoveWhere(onode => onode.Node.Equals(match));
                            var onode = new OpenNode(nbr, totalEstCost);
                            _openQueue.Enqueue(onode);
                            _distancesFromStart[nbr] = newDistToNbr;
                            _cameFrom[nbr] = current;
                        }
                    }
                }

                if (filter is null || filter(current))
                {
                    // Yields the distance, not the priority, because the priority also holds the
                    // estimate. A distance of 4 with an estimate of 6 has priority 10 but yields
                    // 4.
                    yield return (current, _distancesFromStart[current]);
                }
            }
            
            DidReachMaxIterations = _openQueue.Count > 0;
        }

        /// <summary>
        /// Scales the provider's estimate by `HeuristicFactor`. An estimate of 10 with a factor of
        /// 1.5 gives 15, and a factor of 0 makes every priority equal the plain distance.
        /// </summary>
        protected float EstimateDistanceBetween(TNode n1, TNode n2)
        {
            return _nodeProvider.EstimateDistanceBetween(n1, n2) * HeuristicFactor;
        }
        
        /// <summary>
        /// Follows parent links back from `end` until a node with no recorded parent, then adds the
        /// nodes to `path` in reverse. With parents {C→B, B→A} and end C, the temporary list holds
        /// [C, B, A] and `path` receives A, B, C. The temporary list is disposed when the method
        /// exits.
        /// </summary>
        private static void ReconstructPath(IDictionary<TNode, TNode> cameFrom, TNode end, ICollection<TNode> path)
        {
            using var tempList = TempList<TNode>.Alloc();
            tempList.Add(end);
            
            while (cameFrom.TryGetValue(end, out var nextEnd))
            {
                end = nextEnd;
                tempList.Add(end);
            }

            for (int i = tempList.Count - 1; i >= 0; i--)
            {
                path.Add(tempList[i]);
            }
        }
        
        /// <summary>
        /// Static fields of a generic class exist once per `TNode` type, so each closed type gets
        /// its own comparer.
        /// </summary>
        static AStarPathfinder()
        {
            _comparer = new();
        }
        
        private readonly partial struct OpenNode
        {
            /// <summary>
            /// Pairs a node with the priority it was queued under. The value is fixed, which is why
            /// cheaper routes replace the whole entry.
            /// </summary>
            public OpenNode(TNode node, float totalEstimatedCost)
            {
                Node = node;
                TotalEstimatedCost = totalEstimatedCost;
            }
        }
        
        private class OpenNodeComparer
        {
            /// <summary>
            /// Returns the sign of the cost difference, which is negative when `node1` is cheaper.
            /// Costs 3.5 and 5 give a difference of -1.5, so `node1` sorts first.
            /// </summary>
            public int Compare(OpenNode node1, OpenNode node2)
                => Mathx.Sign(node1.TotalEstimatedCost - node2.TotalEstimatedCost);
        }
    }
}
