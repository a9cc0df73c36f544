/*
 * Searches a rectangular grid for shortest routes, with movement described either by per-cell
 * direction flags at fixed straight and diagonal costs or by a per-cell table of directional
 * costs, whichever Reset stored last. One search loop dequeues the cheapest open cell, marks it
 * closed, relaxes each allowed neighbour and lazily yields the cell, ordered either by distance
 * alone or by distance plus an estimate towards a target area. The open queue, closed grid,
 * distance grid and came-from grid are shared by every search on an instance, so each search
 * clears them when it starts, and ReconstructPath reads what the last search left behind. The open
 * queue is a binary min-heap over pooled nodes, indexed by cell so that a queued node can be found
 * and reprioritised in place.
 */
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Halfling.Pathfinding
{
    /// <summary>
    ///     An implementation of the A* pathfinding algorithm that operates on a 2D rectangular grid.
    ///     There are two modes: finding an actual path between a start point and and end point, or
    ///     enumerating every point in the grid that can be reached from a start point together
    ///     with its shortest distance from that start point.
    ///     
    ///     Both modes also accept rectangles instead of single points, so a search can start from
    ///     any cell of an area or end at any cell of an area.
    /// </summary>
    public partial class AStarGridPathfinder : IPathfinder<IntVector2>
    {
        /// <summary>
        ///     Configures the adjacency map to use for this pathfinder.
        ///     If querying the movement costs is expensive for your application, or if you just
        ///     have a big adjacency grid and need to query movement costs often, caching your
        ///     movement costs into an adjacency grid may be a huge performance improvement.
        ///     Use this method if you already have an adjacency grid for your use case, or use
        ///     the other overload of Reset to configure it to use a cost grid.
        /// </summary>
        /// <param name="adjacency">
        ///     The adjacency grid to use. Each cell holds the directions in which
        ///     movement out of that cell is possible.
        /// </param>
        /// <param name="diagonalsAllowed">
        ///     Whether or not diagonal movement is allowed.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     Thrown if the given adjacency grid is null.
        /// </exception>
        public void Reset(Fast2DArray<AdjacencyFlags> adjacency, bool diagonalsAllowed)
        {
            // A null grid is rejected before any field changes, so the pathfinder keeps its
            // previous configuration and cached state.
            if (adjacency == null)
            {
                throw new ArgumentNullException(nameof(adjacency));
            }

            // Only a different grid object or a changed diagonal setting resets state; passing the
            // same array again, even after editing its flags in place, keeps the cached search
            // data from earlier searches.
            if (!ReferenceEquals(adjacency, this._adjacency) ||
                diagonalsAllowed != this._diagonalsAllowed)
            {
                // Only one movement source is kept at a time: the search loops use the adjacency
                // grid whenever it is non-null and the cost grid otherwise, so the cost grid is
                // dropped here.
                this._costs = null;
                this._adjacency = adjacency;
                this._diagonalsAllowed = diagonalsAllowed;
                // ClearCache runs after the new grid and diagonal flag are stored, so its
                // grid-size check and the cleared state both belong to the configuration that
                // searches will now read.
                ClearCache();
            }
        }

        /// <summary>
        ///     Configures the cost map to use for this pathfinder.
        /// </summary>
        /// <param name="costs">
        ///     The cost grid to use. Its first dimension must have a length of either 4 or 8,
        ///     holding the cost to move from the cell up, left, right and down, followed by
        ///     up-left, up-right, down-left and down-right when diagonals are allowed.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     Thrown if the given cost grid is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///     Thrown if the first dimension of the given cost grid isn't either 4 or 8 long.
        /// </exception>
        public void Reset(Fast3DArray<float> costs)
        {
            // Both argument checks run before any field is touched, so a rejected cost grid leaves
            // the current configuration in place.
            if (costs == null)
            {
                throw new ArgumentNullException(nameof(costs));
            }

            // Width is the direction dimension: 4 entries per cell for up, left, right and down,
            // or 8 with up-left, up-right, down-left and down-right appended. Height and Depth are
            // then the grid's x and y sizes, as the reverse search reads them.
            if (costs.Width != 4 && costs.Width != 8)
            {
                throw new ArgumentException("The first dimension of the specified " + 
                    "costs array must have a length of either 4 or 8 " + 
                    "depending on whether diagonals are allowed.", 
                    nameof(costs));
            }

            // Reusing the same array skips the reset, so cost edits made in place to that array do
            // not clear the cached search state; pass a different array or call ClearCache to
            // reset.
            if (!ReferenceEquals(costs, this._costs))
            {
                // Dropping the adjacency grid sends every search loop to its cost branch, which
                // runs only while the adjacency field is null.
                this._adjacency = null;
                this._costs = costs;
                // Diagonal movement follows the table's shape alone: an 8-wide table turns it on
                // and a 4-wide one turns it off, with no separate flag.
                this._diagonalsAllowed = (costs.Width == 8);
                ClearCache();
            }
        }

        /// <summary>
        ///     Calculates and returns the shortest distance from the given starting point to the given ending point.
        ///     This method returns positive infinity if there is no possible path from the start point
        ///     to the end point. It also returns positive infinity if the number of iterations needed 
        ///     to calculate the path exceeds the specified maximum number of iterations. Optionally, it can also store 
        ///     the full path into the given collection.
        ///     DidReachMaxIterations can be used to check if positive infinity was returned because 
        ///     the start point couldn't reach to the end point, or because the pathfinder reached the maximum number
        ///     of allowed iterations.
        /// </summary>
        public float FindShortestPath(IntVector2 start, IntVector2 end,
                                      ICollection<IntVector2> path,
                                      int maxIterations = Int32.MaxValue)
        {
            // Each point is wrapped in an IntRect built with IntVector2.One, so single cells go
            // through the same rectangle search as areas.
            return FindShortestPath(new IntRect(start, IntVector2.One),
                                    new IntRect(end, IntVector2.One),
                                    path,
                                    maxIterations);
        }

        /// <summary>
        ///     Calculates and returns the shortest distance from any cell within the given starting rectangle
        ///     to any cell within the given ending rectangle.
        /// </summary>
        public float FindShortestPath(IntRect start, IntRect end,
                                      ICollection<IntVector2> path,
                                      int maxIterations = Int32.MaxValue)
        {
            (IntVector2 Cell, float Distance)? endNodeAndDistance = FindCellDistancePair(start, end, maxIterations);

            // The path collection is optional and is written to only when a target cell was
            // reached; entries are appended to whatever it already holds, running from a
            // start-area cell first to the reached end cell last.
            if (path != null && endNodeAndDistance.HasValue)
            {
                // ReconstructPath reads the came-from grid of the search just run, so it has to
                // come before any other search on this instance overwrites that grid.
                ReconstructPath(start,
                                endNodeAndDistance.Value.Cell,
                                path);
            }

            // Positive infinity covers both an unreachable end and a search cut off by
            // maxIterations; DidReachMaxIterations tells the two apart.
            return endNodeAndDistance.HasValue ? endNodeAndDistance.Value.Distance : Single.PositiveInfinity;
        }

        /// <summary>
        ///     Enumerates every cell that can be reached from the given starting point together
        ///     with its shortest distance from the start, in increasing order of distance.
        ///     Each node is returned no more than once.
        /// </summary>
        /// <param name="start">
        ///     The starting point of the search.
        /// </param>
        /// <param name="filter">
        ///     A predicate that determines if a given point may be returned from
        ///     the enumeration. Points that the predicate returns false for are
        ///     still searched through, but are not returned.
        /// </param>
        /// <param name="maxIterations">
        ///     The maximum number of cells to take out of the open queue before giving up.
        /// </param>
        IEnumerable<(IntVector2 Cell, float Distance)> IPathfinder<IntVector2>.FindAllShortestPaths(
            IntVector2 start,
            Predicate<IntVector2> filter,
            int maxIterations)
        {
            // Interface callers always get a forward search here, because reverse is fixed to
            // false and there is no way to pass it through the interface.
            return FindAllShortestPaths(start, filter, maxIterations, false);
        }

        /// <summary>
        ///     Enumerates every cell that can be reached from the given starting point together
        ///     with its shortest distance from the start, in increasing order of distance.
        ///     Each node is returned no more than once.
        /// </summary>
        /// <param name="start">
        ///     The starting point of the search.
        /// </param>
        /// <param name="filter">
        ///     A predicate that determines if a given point may be returned from
        ///     the enumeration. Points that the predicate returns false for are
        ///     still searched through, but are not returned.
        ///     If this parameter is omitted, all points will be returned.
        /// </param>
        /// <param name="maxIterations">
        ///     The maximum number of cells to take out of the open queue before giving up.
        /// </param>
        /// <param name="reverse">
        ///     Whether or not the search should follow movement into each cell instead of out of it.
        ///     If the costs for each cell are not the same in both directions, this gives the
        ///     distance from every cell to the start rather than from the start to every cell.
        /// </param>
        public IEnumerable<(IntVector2 Cell, float Distance)> FindAllShortestPaths(
            IntVector2 start,
            Predicate<IntVector2> filter = null,
            int maxIterations = Int32.MaxValue,
            bool reverse = false)
        {
            // The point becomes a one-cell rectangle so point and area searches share one
            // implementation and yield the same tuples.
            return FindAllShortestPaths(new IntRect(start, IntVector2.One),
                                        filter,
                                        maxIterations,
                                        reverse);
        }

        /// <summary>
        ///     Enumerates every cell that can be reached from any cell within the given starting
        ///     rectangle together with its shortest distance from it, in increasing order of distance.
        /// </summary>
        public IEnumerable<(IntVector2 Cell, float Distance)> FindAllShortestPaths(
            IntRect start,
            Predicate<IntVector2> filter = null,
            int maxIterations = Int32.MaxValue,
            bool reverse = false)
        {
            // The returned sequence is lazy: no state is reset and no cell is searched until the
            // caller starts enumerating it, and each new enumeration restarts the search from
            // scratch.
            return FindAllNodeDistancePairs(start, filter, maxIterations, reverse);
        }

        /// <summary>
        ///     Enumerates every cell that can be reached from the given starting point together
        ///     with its shortest distance from the start, in increasing order of distance.
        /// </summary>
        /// <param name="start">
        ///     The starting point of the search.
        /// </param>
        /// <param name="optimizeTowards">
        ///     The point the search is meant to head towards.
        /// </param>
        /// <param name="filter">
        ///     A predicate that determines if a given point may be returned from
        ///     the enumeration. Points that the predicate returns false for are
        ///     still searched through, but are not returned.
        /// </param>
        /// <param name="maxIterations">
        ///     The maximum number of cells to take out of the open queue before giving up.
        /// </param>
        IEnumerable<(IntVector2 Cell, float Distance)> IPathfinder<IntVector2>.FindAllShortestPaths(
            IntVector2 start, 
            IntVector2 optimizeTowards,
            Predicate<IntVector2> filter, 
            int maxIterations)
        {
            // Forwards to the public overload with reverse fixed to false, keeping the interface's
            // behaviour the same as a default call.
            return FindAllShortestPaths(start, optimizeTowards, filter, maxIterations, false);
        }

        /// <summary>
        ///     Enumerates every cell that can be reached from the given starting point together
        ///     with its shortest distance from the start, in increasing order of distance.
        /// </summary>
        /// <param name="start">
        ///     The starting point of the search.
        /// </param>
        /// <param name="optimizeTowards">
        ///     The point the search is meant to head towards.
        /// </param>
        /// <param name="filter">
        ///     A predicate that determines if a given point may be returned from
        ///     the enumeration. Points that the predicate returns false for are
        ///     still searched through, but are not returned.
        ///     If this parameter is omitted, all points will be returned.
        /// </param>
        /// <param name="maxIterations">
        ///     The maximum number of cells to take out of the open queue before giving up.
        /// </param>
        /// <param name="reverse">
        ///     Whether or not the search should follow movement into each cell instead of out of it.
        /// </param>
        public IEnumerable<(IntVector2 Cell, float Distance)> FindAllShortestPaths(
            IntVector2 start,
            IntVector2 optimizeTowards,
            Predicate<IntVector2> filter = null,
            int maxIterations = Int32.MaxValue,
            bool reverse = false)
        {
            // Wraps the start point in a one-cell rectangle and calls the rectangle overload that
            // takes no target area, passing the same filter, limit and direction.
            return FindAllShortestPaths(new IntRect(start, IntVector2.One),
                                        filter,
                                        maxIterations,
                                        reverse);
        }

        /// <summary>
        /// Enumerates cells reachable from the start area in the order produced by the
        /// four-argument FindAllNodeDistancePairs for the given filter, limit and direction.
        /// </summary>
        public IEnumerable<(IntVector2 Cell, float Distance)> FindAllShortestPaths(
            IntRect start,
            IntRect optimizeTowards,
            Predicate<IntVector2> filter = null,
            int maxIterations = Int32.MaxValue,
            bool reverse = false)
        {
            return FindAllNodeDistancePairs(start, filter, maxIterations, reverse);
        }

        /// <summary>
        ///     Clears all information remembered from the last search: the open queue, the
        ///     closed cells, the distances, the links back along the paths and the last
        ///     start and end areas.
        /// </summary>
        public void ClearCache()
        {
            // The grid-size check comes first, ahead of the clears that operate on these grids.
            EnsureGridSize();
            this._closed.Clear();
            this._openQueue.Clear();
            this._distancesFromStart.Clear();
            this._cameFrom.Clear();
            // Null start and end areas mean no earlier search is remembered.
            this._prevStart = null;
            this._prevEnd = null;
        }

        /// <summary>
        /// Runs a uniform-cost search: start cells enter at distance 0 and every queue priority is
        /// the exact distance found so far, so with non-negative step costs cells are dequeued and
        /// yielded in non-decreasing distance order. Being an iterator, it does nothing until
        /// enumerated, and all of its state lives in instance fields, so two enumerations on one
        /// instance must not be interleaved.
        /// </summary>
        protected IEnumerable<(IntVector2 Cell, float Distance)> FindAllNodeDistancePairs(IntRect start,
                                                                                        Predicate<IntVector2> filter,
                                                                                        int maxIterations,
                                                                                        bool reverse)
        {
            // Set false only once enumeration starts; it gets its final value after the loop, so a
            // caller that stops enumerating early leaves it false.
            DidReachMaxIterations = false;

            this._closed.Clear();
            this._openQueue.Clear();
            this._distancesFromStart.Clear();
            this._cameFrom.Clear();
            // A reverse search leaves the remembered start area null, and no end area is recorded
            // in either direction.
            this._prevStart = reverse ? null : start;
            this._prevEnd = null;

            // Every cell of the start area is a source at distance 0; Bottom and Right are
            // exclusive bounds. An empty area enqueues nothing, so the loop below never runs and
            // DidReachMaxIterations ends false.
            for (int y = start.Top; y < start.Bottom; y++)
            {
                for (int x = start.Left; x < start.Right; x++)
                {
                    IntVector2 cell = new IntVector2(x, y);

                    this._openQueue.Enqueue(cell, 0);
                    // XOffset and YOffset shift cell coordinates into grid indices; every grid
                    // access in this class applies the same shift, so they must agree with the
                    // grids' layout.
                    this._distancesFromStart[cell.X + XOffset, cell.Y + YOffset] = 0;
                }
            }

            // maxIterations counts dequeued cells, including those the filter hides. A limit of 0
            // dequeues nothing, which leaves the start cells queued and so sets
            // DidReachMaxIterations to true.
            for (int i = 0; i < maxIterations && this._openQueue.Count > 0; i++)
            {
                // The dequeued priority is the cell's final distance, since every priority still
                // queued is at least this large and step costs only add to it.
                IntVector2 cur = this._openQueue.Dequeue(out float curDist);
                int curXIndex = cur.X + XOffset;
                int curYIndex = cur.Y + YOffset;

                // Closing the cell before expanding it makes HandleAdjacentNode skip it from now
                // on, so each cell is dequeued and yielded at most once per search.
                this._closed[curXIndex, curYIndex] = true;

                // Reverse mode follows edges into cur: for each neighbour it asks whether that
                // neighbour may move into cur and at what cost, so distances measure travel from
                // each cell to the start rather than out of it.
                if (reverse)
                {
                    if (this._adjacency != null)
                    {
                        // Reverse lookups read neighbouring cells' flags, so each one is bounded
                        // by the grid size first; cells beyond the edge are never looked at.
                        int adjacencyWidth = this._adjacency.Width;
                        int adjacencyHeight = this._adjacency.Height;

                        if (curYIndex > 0)
                        {
                            // The cell above (y - 1) reaches cur by moving down, so its Bottom
                            // flag is the one that counts; the three other straight checks mirror
                            // this with Right, Left and Top.
                            AdjacencyFlags edgeFlags = this._adjacency[curXIndex, curYIndex - 1];
                            if ((edgeFlags & AdjacencyFlags.Bottom) != 0)
                            {
                                HandleAdjacentNode(cur, 0, -1, StraightCost);
                            }
                        }
                        // The cell to the left reaches cur by moving right, hence its Right flag.
                        if (curXIndex > 0)
                        {
                            AdjacencyFlags edgeFlags = this._adjacency[curXIndex - 1, curYIndex];
                            if ((edgeFlags & AdjacencyFlags.Right) != 0)
                            {
                                HandleAdjacentNode(cur, -1, 0, StraightCost);
                            }
                        }
                        // The cell to the right reaches cur by moving left, hence its Left flag;
                        // the bound keeps x + 1 inside the grid's width.
                        if (curXIndex < adjacencyWidth - 1)
                        {
                            AdjacencyFlags edgeFlags = this._adjacency[curXIndex + 1, curYIndex];
                            if ((edgeFlags & AdjacencyFlags.Left) != 0)
                            {
                                HandleAdjacentNode(cur, 1, 0, StraightCost);
                            }
                        }
                        // The cell below reaches cur by moving up, hence its Top flag; the bound
                        // keeps y + 1 inside the grid's height.
                        if (curYIndex < adjacencyHeight - 1)
                        {
                            AdjacencyFlags edgeFlags = this._adjacency[curXIndex, curYIndex + 1];
                            if ((edgeFlags & AdjacencyFlags.Top) != 0)
                            {
                                HandleAdjacentNode(cur, 0, 1, StraightCost);
                            }
                        }

                        if (this._diagonalsAllowed)
                        {
                            // Diagonals mirror the same way: the up-left neighbour reaches cur
                            // through its BottomRight flag, up-right through BottomLeft, down-left
                            // through TopRight and down-right through TopLeft. Each needs both
                            // coordinates in bounds.
                            if (curXIndex > 0 &&
                                curYIndex > 0)
                            {
                                AdjacencyFlags edgeFlags = this._adjacency[curXIndex - 1, curYIndex - 1];
                                if ((edgeFlags & AdjacencyFlags.BottomRight) != 0)
                                {
                                    HandleAdjacentNode(cur, -1, -1, DiagonalCost);
                                }
                            }
                            if (curXIndex < adjacencyWidth - 1 &&
                                curYIndex > 0)
                            {
                                AdjacencyFlags edgeFlags = this._adjacency[curXIndex + 1, curYIndex - 1];
                                if ((edgeFlags & AdjacencyFlags.BottomLeft) != 0)
                                {
                                    HandleAdjacentNode(cur, 1, -1, DiagonalCost);
                                }
                            }
                            if (curXIndex > 0 &&
                                curYIndex < adjacencyHeight - 1)
                            {
                                AdjacencyFlags edgeFlags = this._adjacency[curXIndex - 1, curYIndex + 1];
                                if ((edgeFlags & AdjacencyFlags.TopRight) != 0)
                                {
                                    HandleAdjacentNode(cur, -1, 1, DiagonalCost);
                                }
                            }
                            if (curXIndex < adjacencyWidth - 1 &&
                                curYIndex < adjacencyHeight - 1)
                            {
                               AdjacencyFlags edgeFlags = this._adjacency[curXIndex + 1, curYIndex + 1];
                                if ((edgeFlags & AdjacencyFlags.TopLeft) != 0)
                                {
                                    HandleAdjacentNode(cur, 1, 1, DiagonalCost);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The cost table's first dimension is the direction, so its Height and
                        // Depth are the grid's x and y sizes.
                        int costsWidth = this._costs.Height;
                        int costsHeight = this._costs.Depth;

                        // Each straight cost is read from the neighbour's entry for the opposite
                        // direction: above uses index 3 (down), left uses 2 (right), right uses 1
                        // (left), below uses 0 (up). Off-grid neighbours become positive infinity
                        // so the checks below skip them.
                        float costUp = (curYIndex > 0)
                                       ? this._costs[3, curXIndex, curYIndex - 1]
                                       : Single.PositiveInfinity;
                        float costLeft = (curXIndex > 0)
                                         ? this._costs[2, curXIndex - 1, curYIndex]
                                         : Single.PositiveInfinity;
                        float costRight = (curXIndex < costsWidth - 1)
                                          ? this._costs[1, curXIndex + 1, curYIndex]
                                          : Single.PositiveInfinity;
                        float costDown = (curYIndex < costsHeight - 1)
                                         ? this._costs[0, curXIndex, curYIndex + 1]
                                         : Single.PositiveInfinity;

                        // Positive infinity marks a blocked move; any finite cost, however large,
                        // is relaxed like any other.
                        if (!Single.IsPositiveInfinity(costUp))
                        {
                            HandleAdjacentNode(cur, 0, -1, costUp);
                        }
                        if (!Single.IsPositiveInfinity(costLeft))
                        {
                            HandleAdjacentNode(cur, -1, 0, costLeft);
                        }
                        if (!Single.IsPositiveInfinity(costRight))
                        {
                            HandleAdjacentNode(cur, 1, 0, costRight);
                        }
                        if (!Single.IsPositiveInfinity(costDown))
                        {
                            HandleAdjacentNode(cur, 0, 1, costDown);
                        }

                        if (this._diagonalsAllowed)
                        {
                            // Diagonal entries are mirrored the same way: the up-left neighbour's
                            // index 7 (down-right), up-right's 6 (down-left), down-left's 5
                            // (up-right) and down-right's 4 (up-left), with off-grid neighbours
                            // treated as blocked.
                            float costTopLeft = (curXIndex > 0 && curYIndex > 0)
                                                ? this._costs[7, curXIndex - 1, curYIndex - 1]
                                                : Single.PositiveInfinity;
                            float costTopRight = (curXIndex < costsWidth - 1 && curYIndex > 0)
                                                 ? this._costs[6, curXIndex + 1, curYIndex - 1]
                                                 : Single.PositiveInfinity;
                            float costBottomLeft = (curXIndex > 0 && curYIndex < costsHeight - 1)
                                                   ? this._costs[5, curXIndex - 1, curYIndex + 1]
                                                   : Single.PositiveInfinity;
                            float costBottomRight = (curXIndex < costsWidth - 1 && curYIndex < costsHeight - 1)
                                                    ? this._costs[4, curXIndex + 1, curYIndex + 1]
                                                    : Single.PositiveInfinity;

                            if (!Single.IsPositiveInfinity(costTopLeft))
                            {
                                HandleAdjacentNode(cur, -1, -1, costTopLeft);
                            }
                            if (!Single.IsPositiveInfinity(costTopRight))
                            {
                                HandleAdjacentNode(cur, 1, -1, costTopRight);
                            }
                            if (!Single.IsPositiveInfinity(costBottomLeft))
                            {
                                HandleAdjacentNode(cur, -1, 1, costBottomLeft);
                            }
                            if (!Single.IsPositiveInfinity(costBottomRight))
                            {
                                HandleAdjacentNode(cur, 1, 1, costBottomRight);
                            }
                        }
                    }
                }
                else
                {
                    // Forward mode reads only cur's own entry, with no bounds check, so which
                    // neighbours exist is decided by that entry alone.
                    if (this._adjacency != null)
                    {
                        AdjacencyFlags cellFlags = this._adjacency[curXIndex, curYIndex];

                        // Top steps to y - 1 and Bottom to y + 1, so y grows downward in this
                        // grid; every move here costs StraightCost or DiagonalCost.
                        if ((cellFlags & AdjacencyFlags.Top) != 0)
                        {
                            HandleAdjacentNode(cur, 0, -1, StraightCost);
                        }
                        if ((cellFlags & AdjacencyFlags.Left) != 0)
                        {
                            HandleAdjacentNode(cur, -1, 0, StraightCost);
                        }
                        if ((cellFlags & AdjacencyFlags.Right) != 0)
                        {
                            HandleAdjacentNode(cur, 1, 0, StraightCost);
                        }
                        if ((cellFlags & AdjacencyFlags.Bottom) != 0)
                        {
                            HandleAdjacentNode(cur, 0, 1, StraightCost);
                        }

                        if (this._diagonalsAllowed)
                        {
                            // Diagonal flags are honoured only when diagonals are allowed; a set
                            // diagonal flag is ignored otherwise.
                            if ((cellFlags & AdjacencyFlags.TopLeft) != 0)
                            {
                                HandleAdjacentNode(cur, -1, -1, DiagonalCost);
                            }
                            if ((cellFlags & AdjacencyFlags.TopRight) != 0)
                            {
                                HandleAdjacentNode(cur, 1, -1, DiagonalCost);
                            }
                            if ((cellFlags & AdjacencyFlags.BottomLeft) != 0)
                            {
                                HandleAdjacentNode(cur, -1, 1, DiagonalCost);
                            }
                            if ((cellFlags & AdjacencyFlags.BottomRight) != 0)
                            {
                                HandleAdjacentNode(cur, 1, 1, DiagonalCost);
                            }
                        }
                    }
                    else
                    {
                        // Cost indices follow the order documented on Reset: 0 up, 1 left, 2
                        // right, 3 down, each the cost of leaving cur in that direction.
                        float costUp = this._costs[0, curXIndex, curYIndex];
                        float costLeft = this._costs[1, curXIndex, curYIndex];
                        float costRight = this._costs[2, curXIndex, curYIndex];
                        float costDown = this._costs[3, curXIndex, curYIndex];

                        if (!Single.IsPositiveInfinity(costUp))
                        {
                            HandleAdjacentNode(cur, 0, -1, costUp);
                        }
                        if (!Single.IsPositiveInfinity(costLeft))
                        {
                            HandleAdjacentNode(cur, -1, 0, costLeft);
                        }
                        if (!Single.IsPositiveInfinity(costRight))
                        {
                            HandleAdjacentNode(cur, 1, 0, costRight);
                        }
                        if (!Single.IsPositiveInfinity(costDown))
                        {
                            HandleAdjacentNode(cur, 0, 1, costDown);
                        }

                        if (this._diagonalsAllowed)
                        {
                            // Diagonal indices continue the order: 4 up-left, 5 up-right, 6
                            // down-left, 7 down-right; they are read only when the table is 8
                            // wide.
                            float costTopLeft = this._costs[4, curXIndex, curYIndex];
                            float costTopRight = this._costs[5, curXIndex, curYIndex];
                            float costBottomLeft = this._costs[6, curXIndex, curYIndex];
                            float costBottomRight = this._costs[7, curXIndex, curYIndex];

                            if (!Single.IsPositiveInfinity(costTopLeft))
                            {
                                HandleAdjacentNode(cur, -1, -1, costTopLeft);
                            }
                            if (!Single.IsPositiveInfinity(costTopRight))
                            {
                                HandleAdjacentNode(cur, 1, -1, costTopRight);
                            }
                            if (!Single.IsPositiveInfinity(costBottomLeft))
                            {
                                HandleAdjacentNode(cur, -1, 1, costBottomLeft);
                            }
                            if (!Single.IsPositiveInfinity(costBottomRight))
                            {
                                HandleAdjacentNode(cur, 1, 1, costBottomRight);
                            }
                        }
                    }

                }
                
                // The filter runs after expansion, so a hidden cell still passes its neighbours on
                // and only its yield is suppressed. Example: filtering out the start cell still
                // yields its neighbours at their usual distances.
                if (filter == null || filter(cur))
                {
                    // The iterator pauses here until the caller asks for the next cell; cur's
                    // neighbours are already queued by then.
                    yield return (cur, curDist);
                }
            }

            // The loop exits either on an empty queue or on the limit, so a non-empty queue here
            // means the limit ended it with cells still unsearched.
            DidReachMaxIterations = (this._openQueue.Count > 0);
        }

        /// <summary>
        /// A* form of the loop above: start cells are queued with their estimate towards
        /// optimizeTowards and neighbours with distance plus estimate, so cells nearer the target
        /// come out earlier. The second tuple element yielded is that dequeued priority, distance
        /// plus estimate; the exact distance stays in the distance grid.
        /// </summary>
        protected IEnumerable<(IntVector2 Cell, float Distance)> FindAllNodeDistancePairs(
            IntRect start,
            IntRect optimizeTowards,
            Predicate<IntVector2> filter,
            int maxIterations,
            bool reverse)
        {
            DidReachMaxIterations = false;

            this._closed.Clear();
            this._openQueue.Clear();
            this._distancesFromStart.Clear();
            this._cameFrom.Clear();
            // Reverse swaps the remembered areas, so the remembered start is the target area and
            // the remembered end the area the search grew from.
            this._prevStart = reverse ? optimizeTowards : start;
            this._prevEnd = reverse ? start : optimizeTowards;

            for (int y = start.Top; y < start.Bottom; y++)
            {
                for (int x = start.Left; x < start.Right; x++)
                {
                    IntVector2 cell = new IntVector2(x, y);
                    // A start cell's priority is its estimate alone because its distance is 0.
                    this._openQueue.Enqueue(cell,
                                            EstimateDistanceBetween(start, cell, optimizeTowards));
                    this._distancesFromStart[cell.X + XOffset, cell.Y + YOffset] = 0;
                }
            }

            for (int i = 0; i < maxIterations && this._openQueue.Count > 0; i++)
            {
                // curDist here is distance plus estimate; neighbours build on the exact distance
                // kept in the distance grid instead.
                IntVector2 cur = this._openQueue.Dequeue(out float curDist);
                int curXIndex = cur.X + XOffset;
                int curYIndex = cur.Y + YOffset;

                // As in the plain search, closing first keeps HandleAdjacentNode away from cur.
                this._closed[curXIndex, curYIndex] = true;

                // The neighbour rules match the plain search exactly; only the relaxation call
                // differs, passing start and optimizeTowards so each neighbour gets an estimate.
                if (reverse)
                {
                    if (this._adjacency != null)
                    {
                        int adjacencyWidth = this._adjacency.Width;
                        int adjacencyHeight = this._adjacency.Height;

                        if (curYIndex > 0)
                        {
                            AdjacencyFlags edgeFlags = this._adjacency[curXIndex, curYIndex - 1];
                            if ((edgeFlags & AdjacencyFlags.Bottom) != 0)
                            {
                                // The cell above reaches cur through its Bottom flag, as in the
                                // plain reverse search.
                                HandleAdjacentNode(start, cur, 0, -1, optimizeTowards, StraightCost);
                            }
                        }
                        if (curXIndex > 0)
                        {
                            AdjacencyFlags edgeFlags = this._adjacency[curXIndex - 1, curYIndex];
                            if ((edgeFlags & AdjacencyFlags.Right) != 0)
                            {
                                HandleAdjacentNode(start, cur, -1, 0, optimizeTowards, StraightCost);
                            }
                        }
                        if (curXIndex < adjacencyWidth - 1)
                        {
                            AdjacencyFlags edgeFlags = this._adjacency[curXIndex + 1, curYIndex];
                            if ((edgeFlags & AdjacencyFlags.Left) != 0)
                            {
                                HandleAdjacentNode(start, cur, 1, 0, optimizeTowards, StraightCost);
                            }
                        }
                        if (curYIndex < adjacencyHeight - 1)
                        {
                            AdjacencyFlags edgeFlags = this._adjacency[curXIndex, curYIndex + 1];
                            if ((edgeFlags & AdjacencyFlags.Top) != 0)
                            {
                                HandleAdjacentNode(start, cur, 0, 1, optimizeTowards, StraightCost);
                            }
                        }

                        // Diagonal reverse checks again read each neighbour's opposite flag,
                        // bounded in both coordinates.
                        if (this._diagonalsAllowed)
                        {
                            if (curXIndex > 0 &&
                                curYIndex > 0)
                            {
                                AdjacencyFlags edgeFlags = this._adjacency[curXIndex - 1, curYIndex - 1];
                                if ((edgeFlags & AdjacencyFlags.BottomRight) != 0)
                                {
                                    HandleAdjacentNode(start, cur, -1, -1, optimizeTowards, DiagonalCost);
                                }
                            }
                            if (curXIndex < adjacencyWidth - 1 &&
                                curYIndex > 0)
                            {
                                AdjacencyFlags edgeFlags = this._adjacency[curXIndex + 1, curYIndex - 1];
                                if ((edgeFlags & AdjacencyFlags.BottomLeft) != 0)
                                {
                                    HandleAdjacentNode(start, cur, 1, -1, optimizeTowards, DiagonalCost);
                                }
                            }
                            if (curXIndex > 0 &&
                                curYIndex < adjacencyHeight - 1)
                            {
                                AdjacencyFlags edgeFlags = this._adjacency[curXIndex - 1, curYIndex + 1];
                                if ((edgeFlags & AdjacencyFlags.TopRight) != 0)
                                {
                                    HandleAdjacentNode(start, cur, -1, 1, optimizeTowards, DiagonalCost);
                                }
                            }
                            if (curXIndex < adjacencyWidth - 1 &&
                                curYIndex < adjacencyHeight - 1)
                            {
                               AdjacencyFlags edgeFlags = this._adjacency[curXIndex + 1, curYIndex + 1];
                                if ((edgeFlags & AdjacencyFlags.TopLeft) != 0)
                                {
                                    HandleAdjacentNode(start, cur, 1, 1, optimizeTowards, DiagonalCost);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Height and Depth are the x and y sizes because Width holds the 4 or 8
                        // directions.
                        int costsWidth = this._costs.Height;
                        int costsHeight = this._costs.Depth;

                        // Opposite-direction indices as in the plain search: 3, 2, 1 and 0 for the
                        // neighbours above, left, right and below, infinity off the grid.
                        float costUp = (curYIndex > 0)
                                       ? this._costs[3, curXIndex, curYIndex - 1]
                                       : Single.PositiveInfinity;
                        float costLeft = (curXIndex > 0)
                                         ? this._costs[2, curXIndex - 1, curYIndex]
                                         : Single.PositiveInfinity;
                        float costRight = (curXIndex < costsWidth - 1)
                                          ? this._costs[1, curXIndex + 1, curYIndex]
                                          : Single.PositiveInfinity;
                        float costDown = (curYIndex < costsHeight - 1)
                                         ? this._costs[0, curXIndex, curYIndex + 1]
                                         : Single.PositiveInfinity;

                        if (!Single.IsPositiveInfinity(costUp))
                        {
                            HandleAdjacentNode(start, cur, 0, -1, optimizeTowards, costUp);
                        }
                        if (!Single.IsPositiveInfinity(costLeft))
                        {
                            HandleAdjacentNode(start, cur, -1, 0, optimizeTowards, costLeft);
                        }
                        if (!Single.IsPositiveInfinity(costRight))
                        {
                            HandleAdjacentNode(start, cur, 1, 0, optimizeTowards, costRight);
                        }
                        if (!Single.IsPositiveInfinity(costDown))
                        {
                            HandleAdjacentNode(start, cur, 0, 1, optimizeTowards, costDown);
                        }

                        if (this._diagonalsAllowed)
                        {
                            // Diagonal reverse costs read indices 7, 6, 5 and 4 from the up-left,
                            // up-right, down-left and down-right neighbours.
                            float costTopLeft = (curXIndex > 0 && curYIndex > 0)
                                                ? this._costs[7, curXIndex - 1, curYIndex - 1]
                                                : Single.PositiveInfinity;
                            float costTopRight = (curXIndex < costsWidth - 1 && curYIndex > 0)
                                                 ? this._costs[6, curXIndex + 1, curYIndex - 1]
                                                 : Single.PositiveInfinity;
                            float costBottomLeft = (curXIndex > 0 && curYIndex < costsHeight - 1)
                                                   ? this._costs[5, curXIndex - 1, curYIndex + 1]
                                                   : Single.PositiveInfinity;
                            float costBottomRight = (curXIndex < costsWidth - 1 && curYIndex < costsHeight - 1)
                                                    ? this._costs[4, curXIndex + 1, curYIndex + 1]
                                                    : Single.PositiveInfinity;

                            if (!Single.IsPositiveInfinity(costTopLeft))
                            {
                                HandleAdjacentNode(start, cur, -1, -1, optimizeTowards, costTopLeft);
                            }
                            if (!Single.IsPositiveInfinity(costTopRight))
                            {
                                HandleAdjacentNode(start, cur, 1, -1, optimizeTowards, costTopRight);
                            }
                            if (!Single.IsPositiveInfinity(costBottomLeft))
                            {
                                HandleAdjacentNode(start, cur, -1, 1, optimizeTowards, costBottomLeft);
                            }
                            if (!Single.IsPositiveInfinity(costBottomRight))
                            {
                                HandleAdjacentNode(start, cur, 1, 1, optimizeTowards, costBottomRight);
                            }
                        }
                    }
                }
                else
                {
                    // Forward mode uses cur's own flags; Top and Left step to y - 1 and x - 1.
                    if (this._adjacency != null)
                    {
                        AdjacencyFlags cellFlags = this._adjacency[curXIndex, curYIndex];

                        if ((cellFlags & AdjacencyFlags.Top) != 0)
                        {
                            HandleAdjacentNode(start, cur, 0, -1, optimizeTowards, StraightCost);
                        }
                        if ((cellFlags & AdjacencyFlags.Left) != 0)
                        {
                            HandleAdjacentNode(start, cur, -1, 0, optimizeTowards, StraightCost);
                        }
                        if ((cellFlags & AdjacencyFlags.Right) != 0)
                        {
                            HandleAdjacentNode(start, cur, 1, 0, optimizeTowards, StraightCost);
                        }
                        if ((cellFlags & AdjacencyFlags.Bottom) != 0)
                        {
                            HandleAdjacentNode(start, cur, 0, 1, optimizeTowards, StraightCost);
                        }

                        if (this._diagonalsAllowed)
                        {
                            if ((cellFlags & AdjacencyFlags.TopLeft) != 0)
                            {
                                HandleAdjacentNode(start, cur, -1, -1, optimizeTowards, DiagonalCost);
                            }
                            if ((cellFlags & AdjacencyFlags.TopRight) != 0)
                            {
                                HandleAdjacentNode(start, cur, 1, -1, optimizeTowards, DiagonalCost);
                            }
                            if ((cellFlags & AdjacencyFlags.BottomLeft) != 0)
                            {
                                HandleAdjacentNode(start, cur, -1, 1, optimizeTowards, DiagonalCost);
                            }
                            if ((cellFlags & AdjacencyFlags.BottomRight) != 0)
                            {
                                HandleAdjacentNode(start, cur, 1, 1, optimizeTowards, DiagonalCost);
                            }
                        }
                    }
                    else
                    {
                        // Forward costs are cur's own entries in the order up, left, right, down.
                        float costUp = this._costs[0, curXIndex, curYIndex];
                        float costLeft = this._costs[1, curXIndex, curYIndex];
                        float costRight = this._costs[2, curXIndex, curYIndex];
                        float costDown = this._costs[3, curXIndex, curYIndex];

                        if (!Single.IsPositiveInfinity(costUp))
                        {
                            HandleAdjacentNode(start, cur, 0, -1, optimizeTowards, costUp);
                        }
                        if (!Single.IsPositiveInfinity(costLeft))
                        {
                            HandleAdjacentNode(start, cur, -1, 0, optimizeTowards, costLeft);
                        }
                        if (!Single.IsPositiveInfinity(costRight))
                        {
                            HandleAdjacentNode(start, cur, 1, 0, optimizeTowards, costRight);
                        }
                        if (!Single.IsPositiveInfinity(costDown))
                        {
                            HandleAdjacentNode(start, cur, 0, 1, optimizeTowards, costDown);
                        }

                        if (this._diagonalsAllowed)
                        {
                            float costTopLeft = this._costs[4, curXIndex, curYIndex];
                            float costTopRight = this._costs[5, curXIndex, curYIndex];
                            float costBottomLeft = this._costs[6, curXIndex, curYIndex];
                            float costBottomRight = this._costs[7, curXIndex, curYIndex];

                            if (!Single.IsPositiveInfinity(costTopLeft))
                            {
                                HandleAdjacentNode(start, cur, -1, -1, optimizeTowards, costTopLeft);
                            }
                            if (!Single.IsPositiveInfinity(costTopRight))
                            {
                                HandleAdjacentNode(start, cur, 1, -1, optimizeTowards, costTopRight);
                            }
                            if (!Single.IsPositiveInfinity(costBottomLeft))
                            {
                                HandleAdjacentNode(start, cur, -1, 1, optimizeTowards, costBottomLeft);
                            }
                            if (!Single.IsPositiveInfinity(costBottomRight))
                            {
                                HandleAdjacentNode(start, cur, 1, 1, optimizeTowards, costBottomRight);
                            }
                        }
                    }
                }

                // The filter decides only what is yielded; filtered cells are still expanded.
                if (filter == null || filter(cur))
                {
                    yield return (cur, curDist);
                }
            }

            // Stays false if the caller abandons the enumeration before this assignment runs.
            DidReachMaxIterations = (this._openQueue.Count > 0);
        }

        /// <summary>
        /// Relaxes one edge from cur to the cell at the given offset: a closed cell is ignored, an
        /// unseen cell is queued, and a queued cell is reprioritised only on a strictly shorter
        /// route. Example: cur at distance 3, step cost 1, neighbour queued at 5: the new distance
        /// 4 is lower, so its distance, its priority (4 plus its estimate) and its came-from link
        /// are all replaced; a route of exactly 5 changes nothing.
        /// </summary>
        private void HandleAdjacentNode(IntRect start, IntVector2 cur, int xChange, int yChange,
                                        IntRect end, float dist)
        {
            IntVector2 adjacentCell = new IntVector2(cur.X + xChange, cur.Y + yChange);
            // Closed cells are settled, so nothing about them changes after they have been
            // dequeued.
            if (this._closed[adjacentCell.X + XOffset, adjacentCell.Y + YOffset])
            {
                return;
            }

            // Tentative distance to the neighbour through cur: cur's recorded distance plus this
            // step's cost.
            float distanceFromStartToNeighbor = this._distancesFromStart[cur.X + XOffset,
                                                                         cur.Y + YOffset] + dist;
            // A cell neither closed nor queued has not been reached in this search, so its grid
            // values are simply overwritten.
            if (!this._openQueue.ContainsPoint(adjacentCell))
            {
                // The estimate depends only on the neighbour and the two areas, so it is
                // recomputed here for each queueing.
                float heuristic = EstimateDistanceBetween(start, adjacentCell, end);
                float totalEstimatedDistance = heuristic + distanceFromStartToNeighbor;

                this._openQueue.Enqueue(adjacentCell, totalEstimatedDistance);
                this._distancesFromStart[adjacentCell.X + XOffset, adjacentCell.Y + YOffset] 
                    = distanceFromStartToNeighbor;
                // The came-from link is what ReconstructPath follows back to the start area.
                this._cameFrom[adjacentCell.X + XOffset, adjacentCell.Y + YOffset] = cur;
            }
            else if (distanceFromStartToNeighbor <
                     this._distancesFromStart[adjacentCell.X + XOffset, adjacentCell.Y + YOffset])
            {
                // Only the queue priority changes; the node keeps its entry in the queue's cell
                // index.
                float heuristic = EstimateDistanceBetween(start, adjacentCell, end);
                float totalEstimatedDistance = heuristic + distanceFromStartToNeighbor;

                this._openQueue.UpdateDistance(adjacentCell, totalEstimatedDistance);
                this._distancesFromStart[adjacentCell.X + XOffset, adjacentCell.Y + YOffset] 
                    = distanceFromStartToNeighbor;
                this._cameFrom[adjacentCell.X + XOffset, adjacentCell.Y + YOffset] = cur;
            }
        }

        /// <summary>
        /// Same relaxation without an estimate: the queue priority is the distance itself, which
        /// makes the plain search Dijkstra's algorithm. Example: cur at 2, straight step 1,
        /// neighbour unseen: it is queued at 3 with cur as its came-from cell.
        /// </summary>
        private void HandleAdjacentNode(IntVector2 cur, int xChange, int yChange,
                                        float dist)
        {
            IntVector2 adjacentCell = new IntVector2(cur.X + xChange, cur.Y + yChange);
            if (this._closed[adjacentCell.X + XOffset, adjacentCell.Y + YOffset])
            {
                return;
            }

            float distanceFromStartToNeighbor = this._distancesFromStart[cur.X + XOffset,
                                                                         cur.Y + YOffset] + dist;
            if (!this._openQueue.ContainsPoint(adjacentCell))
            {
                this._openQueue.Enqueue(adjacentCell, distanceFromStartToNeighbor);
                this._distancesFromStart[adjacentCell.X + XOffset, adjacentCell.Y + YOffset] 
                    = distanceFromStartToNeighbor;
                this._cameFrom[adjacentCell.X + XOffset, adjacentCell.Y + YOffset] = cur;
            }
            else if (distanceFromStartToNeighbor <
                     this._distancesFromStart[adjacentCell.X + XOffset, adjacentCell.Y + YOffset])
            {
                // UpdateDistance removes and re-adds the node, so the lowered key is placed
                // correctly in the heap.
                this._openQueue.UpdateDistance(adjacentCell, distanceFromStartToNeighbor);
                this._distancesFromStart[adjacentCell.X + XOffset, adjacentCell.Y + YOffset] 
                    = distanceFromStartToNeighbor;
                this._cameFrom[adjacentCell.X + XOffset, adjacentCell.Y + YOffset] = cur;
            }
        }

        /// <summary>
        /// Estimates the remaining cost from cur to the end area as grid distance times
        /// HeuristicFactor, plus an optional tie-breaker: with a non-zero CrossFactor it adds the
        /// absolute cross product of cur's offset from the end area and the start area's offset
        /// from it. That product is 0 on the straight line between the areas and grows with
        /// distance from that line.
        /// </summary>
        protected float EstimateDistanceBetween(IntRect start,
                                                IntVector2 cur,
                                                IntRect end)
        {
            // GridTools measures from cur to the end rectangle, using diagonal steps only when
            // they are allowed and weighting steps by StraightCost or DiagonalCost.
            float distanceBetween = GridTools.CalcGridDistanceBetween(cur,
                                                                      end,
                                                                      this._diagonalsAllowed,
                                                                      StraightCost,
                                                                      DiagonalCost);

            // A zero CrossFactor skips the tie-breaker entirely, leaving only the scaled distance.
            if (!CrossFactor.Equals(0))
            {
                // straightDx is cur's horizontal offset from the nearest column of the end area:
                // negative to its left, positive to its right, 0 inside it. Right is exclusive,
                // hence end.Right - 1 for the last column.
                int straightDx;
                if (cur.X < end.Left)
                {
                    straightDx = cur.X - end.Left;
                }
                else if (cur.X >= end.Right)
                {
                    straightDx = cur.X - (end.Right - 1);
                }
                else
                {
                    straightDx = 0;
                }

                // straightDy does the same for rows, with Bottom exclusive.
                int straightDy;
                if (cur.Y < end.Top)
                {
                    straightDy = cur.Y - end.Top;
                }
                else if (cur.Y >= end.Bottom)
                {
                    straightDy = cur.Y - (end.Bottom - 1);
                }
                else
                {
                    straightDy = 0;
                }

                // cross is the start area's horizontal offset from the end area, taken from the
                // start edge nearest it, and 0 when their columns overlap.
                int cross;
                if (start.Right <= end.Left)
                {
                    cross = (start.Right - 1) - end.Left;
                }
                else if (start.Left >= end.Right)
                {
                    cross = start.Left - (end.Right - 1);
                }
                else
                {
                    cross = 0;
                }

                // straightTx is the matching vertical offset of the start area, and 0 when their
                // rows overlap.
                int straightTx;
                if (start.Bottom <= end.Top)
                {
                    straightTx = (start.Bottom - 1) - end.Top;
                }
                else if (start.Top >= end.Bottom)
                {
                    straightTx = start.Top - (end.Bottom - 1);
                }
                else
                {
                    straightTx = 0;
                }

                // Worked example: start cell (0,0), end cell (5,5), cur (2,3): straightDx = -3,
                // straightDy = -2, cross = -5, straightTx = -5, so dCross = |(-3)(-5) - (-5)(-2)|
                // = |15 - 10| = 5; cur (2,2) on the diagonal gives |15 - 15| = 0.
                int dCross = Mathx.Abs(straightDx*straightTx - cross*straightDy);
                return (distanceBetween * HeuristicFactor) + (dCross * CrossFactor);
            }

            return (distanceBetween * HeuristicFactor);
        }

        /// <summary>
        /// Walks the came-from links of the last search backwards from end until it reaches a cell
        /// inside the start area, then appends that chain to path reversed, so path runs from a
        /// start-area cell to end with both ends included. If end already lies in the start area,
        /// only end is appended.
        /// </summary>
        private void ReconstructPath(IntRect start, IntVector2 end,
                                     ICollection<IntVector2> path)
        {
            // The temporary list is disposed at the end of the using block, after its contents
            // have been copied into path.
            using (var pathStack = TempList<IntVector2>.Alloc())
            {
                pathStack.Add(end);
                IntVector2 cur = end;

                // Start cells never get a came-from link, so the walk stops at the first cell
                // inside start rather than at a missing link.
                while (!start.Contains(cur))
                {
                    // Each step moves to the cell this one was reached from; every link points to
                    // a cell that was closed when the link was set, so the chain leads back to a
                    // start cell.
                    cur = this._cameFrom[cur.X + XOffset, cur.Y + YOffset];
                    pathStack.Add(cur);
                }

                // Reading the list from its last entry reverses the walk into start-to-end order.
                for (int i = (pathStack.Count - 1); i >= 0; i--)
                {
                    path.Add(pathStack[i]);
                }
            }
        }

        partial class OpenNode
        {
            /// <summary>
            /// Strict comparisons mean nodes with equal costs never swap, so the sift loops stop at
            /// ties.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool CompareLessThan(OpenNode node1, OpenNode node2)
            {
                return node1.TotalEstimatedCost < node2.TotalEstimatedCost;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool CompareGreaterThan(OpenNode node1, OpenNode node2)
            {
                return node1.TotalEstimatedCost > node2.TotalEstimatedCost;
            }
        }

        /// <summary>
        /// Orders nodes by estimated cost for the Array.Sort in UpdateAllDistances; one shared
        /// instance is exposed through Instance, and the private constructor keeps others from
        /// being made.
        /// </summary>
        class OpenNodeComparer : IComparer<OpenNode>
        {
            public static readonly OpenNodeComparer Instance = new OpenNodeComparer();

            private OpenNodeComparer()
            {

            }

            public int Compare(OpenNode n1, OpenNode n2)
            {
                // float.CompareTo gives ascending cost order, so the sorted array starts with the
                // cheapest node.
                return n1.TotalEstimatedCost.CompareTo(n2.TotalEstimatedCost);
            }
        }

        partial class OpenNodeQueue
        {
            /// <summary>
            /// Number of nodes in the heap; slots from this index on are null.
            /// </summary>
            public int Count
            {
                get
                {
                    return this._heapCount;
                }
            }

            /// <summary>
            /// The heap starts with room for 64 nodes and doubles when full; the per-cell index is
            /// sized width by height to match the search grids.
            /// </summary>
            public OpenNodeQueue(AStarGridPathfinder pathfinder, int width, int height)
            {
                this._heap = new OpenNode[64];
                this._unusedOpenNodes = new Queue<OpenNode>();
                this._pathfinder = pathfinder;
                this._nodesByPoint = new Fast2DArray<OpenNode>(width, height);
            }

            /// <summary>
            /// A non-null index entry means the cell is currently in the heap; Dequeue and Clear
            /// null the entry when a node leaves.
            /// </summary>
            public bool ContainsPoint(IntVector2 point)
            {
                return (this._nodesByPoint[point.X + this._pathfinder.XOffset, point.Y + this._pathfinder.YOffset] != null);
            }

            /// <summary>
            /// No duplicate check is made: callers test ContainsPoint first, and the start loops
            /// enqueue distinct cells right after Clear. A second Enqueue for one cell would
            /// overwrite its index entry while both nodes stayed in the heap.
            /// </summary>
            public void Enqueue(IntVector2 point, float totalEstimatedCost)
            {
                OpenNode node = AllocOpenNode(point, totalEstimatedCost);

                AddToHeapArray(node);

                // Writing the index entry makes ContainsPoint report the cell as queued.
                this._nodesByPoint[point.X + this._pathfinder.XOffset, point.Y + this._pathfinder.YOffset] = node;
            }

            /// <summary>
            /// Removes and returns the cheapest cell. Count must be above 0, since an empty heap
            /// has a null slot 0; every caller checks Count first.
            /// </summary>
            public IntVector2 Dequeue(out float totalEstimatedCost)
            {
                OpenNode minNode = this._heap[0];
                totalEstimatedCost = minNode.TotalEstimatedCost;

                RemoveAtIndex(0);

                // Clearing the index entry makes the cell look unqueued; the closed grid, set by
                // the caller, then keeps it from being queued again.
                this._nodesByPoint[minNode.Point.X + this._pathfinder.XOffset, minNode.Point.Y + this._pathfinder.YOffset] = null;

                // The node goes back to the pool before its Point is read, which still works
                // because nothing takes a node from the pool in between.
                ReleaseOpenNode(minNode);

                return minNode.Point;
            }

            /// <summary>
            /// Changes a queued cell's priority by taking its node out of the heap and re-inserting
            /// it, which restores heap order whether the cost went up or down. The cell must be
            /// queued; for an unqueued cell the index holds null.
            /// </summary>
            public void UpdateDistance(IntVector2 point, float totalEstimatedDistance)
            {
                OpenNode node = this._nodesByPoint[point.X + this._pathfinder.XOffset, point.Y + this._pathfinder.YOffset];
                RemoveAtIndex(node.HeapIndex);

                node.TotalEstimatedCost = totalEstimatedDistance;
                AddToHeapArray(node);
            }

            /// <summary>
            /// Recomputes every queued node's cost with distanceFunc, then sorts the heap array by
            /// cost: an ascending array is a valid min-heap, since each parent index (i - 1) / 2 is
            /// smaller than i.
            /// </summary>
            public void UpdateAllDistances(AStarGridPathfinder pathfinder,
                                           IntRect start,
                                           IntRect end,
                                           CellDistanceUpdater distanceFunc)
            {
                for (int i = 0; i < this._heapCount; i++)
                {
                    OpenNode node = this._heap[i];
                    node.TotalEstimatedCost = distanceFunc(pathfinder,
                                                           start,
                                                           end,
                                                           node.Point);
                }

                Array.Sort(this._heap, 0, this._heapCount, OpenNodeComparer.Instance);

                // Sorting moved nodes without SwapNodes, so each HeapIndex is rewritten to the
                // node's new slot.
                for (int i = 0; i < this._heapCount; i++)
                {
                    this._heap[i].HeapIndex = i;
                }
            }

            /// <summary>
            /// Empties the queue while keeping its nodes: each goes back to the pool and its index
            /// entry is nulled, so ContainsPoint is false for every cell afterwards.
            /// </summary>
            public void Clear()
            {
                for (int i = 0; i < this._heapCount; i++)
                {
                    OpenNode node = this._heap[i];

                    this._nodesByPoint[node.Point.X + this._pathfinder.XOffset, node.Point.Y + this._pathfinder.YOffset] = null;
                    ReleaseOpenNode(node);
                }

                // Only the used part of the array needs clearing; slots past the count are already
                // null.
                Array.Clear(this._heap, 0, this._heapCount);
                this._heapCount = 0;
            }

            /// <summary>
            /// Removes the node at slot i by moving the last node into it, then sifting that node
            /// down and back up, since it may be larger than its new children or smaller than its
            /// new parent.
            /// </summary>
            private void RemoveAtIndex(int i)
            {
                this._heapCount--;

                // Removing the last slot itself also works: i equals the new count, the slot is
                // nulled, and both loops below exit at once because no index below the count is
                // involved.
                this._heap[i] = this._heap[this._heapCount];
                this._heap[i].HeapIndex = i;
                this._heap[this._heapCount] = null;

                while (true)
                {
                    int oldIndex = i;
                    // Children of slot i sit at 2i + 1 (left) and 2i + 2 (right); for example,
                    // slot 1 has children 3 and 4.
                    int rightIndex = ((i + 1)*2);
                    int leftIndex = (rightIndex - 1);

                    // With both children present, i ends on the cheapest of the node and its two
                    // children; with only a left child, just that one is compared.
                    if (rightIndex < this._heapCount)
                    {
                        // CompareGreaterThan leaves the node in place when a child ties with it.
                        if (OpenNode.CompareGreaterThan(this._heap[i],
                                                        this._heap[leftIndex]))
                        {
                            i = leftIndex;
                        }
                        if (OpenNode.CompareGreaterThan(this._heap[i],
                                                        this._heap[rightIndex]))
                        {
                            i = rightIndex;
                        }
                    }
                    else if (leftIndex < this._heapCount &&
                             OpenNode.CompareGreaterThan(this._heap[i],
                                                         this._heap[leftIndex]))
                    {
                        i = leftIndex;
                    }

                    if (i == oldIndex)
                    {
                        break;
                    }

                    // oldIndex still holds the moving node, which goes down one level each round.
                    SwapNodes(ref this._heap[i], ref this._heap[oldIndex]);
                }

                // Sift-up matters for removals from the middle of the heap, as UpdateDistance
                // does: the moved node may be cheaper than its new parent.
                while (i > 0 && i < this._heapCount)
                {
                    // Parent of slot i is (i - 1) / 2; for example, slots 3 and 4 both have parent
                    // 1.
                    int parentIndex = (i - 1) / 2;

                    if (!OpenNode.CompareLessThan(this._heap[i], this._heap[parentIndex]))
                    {
                        break;
                    }

                    SwapNodes(ref this._heap[i], ref this._heap[parentIndex]);

                    i = parentIndex;
                }
            }

            /// <summary>
            /// Appends the node at the end of the heap and sifts it up while it is strictly cheaper
            /// than its parent.
            /// </summary>
            private void AddToHeapArray(OpenNode node)
            {
                // A full array doubles: 64, 128, 256 and so on, copying the existing slots across.
                if (this._heapCount == this._heap.Length)
                {
                    OpenNode[] newHeap = new OpenNode[this._heapCount*2];
                    this._heap.CopyTo(newHeap, 0);
                    this._heap = newHeap;
                }

                // The count is raised only after sifting, so j starts at the new node's slot and
                // the loop works on the heap with the node already placed.
                node.HeapIndex = this._heapCount;
                this._heap[this._heapCount] = node;

                {
                    int j = this._heapCount;

                    while (j > 0)
                    {
                        int parentIndex = (j - 1) / 2;
                        OpenNode parentNode = this._heap[parentIndex];

                        // node keeps referring to the node being inserted while SwapNodes moves it
                        // up, so each round compares it with its new parent.
                        if (!OpenNode.CompareLessThan(node, parentNode))
                        {
                            break;
                        }

                        SwapNodes(ref this._heap[j], ref this._heap[parentIndex]);

                        j = parentIndex;
                    }
                }

                this._heapCount++;
            }

            /// <summary>
            /// Takes a node from the pool, refilling the pool with 64 fresh nodes whenever it runs
            /// dry, so nodes are recycled across searches rather than allocated per cell.
            /// </summary>
            private OpenNode AllocOpenNode(IntVector2 point, float totalEstimatedCost)
            {
                OpenNode node;

                if (this._unusedOpenNodes.Count == 0)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        this._unusedOpenNodes.Enqueue(new OpenNode());
                    }
                }

                node = this._unusedOpenNodes.Dequeue();
                // HeapIndex is not set here; AddToHeapArray assigns it when the node is placed.
                node.Point = point;
                node.TotalEstimatedCost = totalEstimatedCost;

                return node;
            }

            /// <summary>
            /// Returned nodes keep their old Point and cost until AllocOpenNode overwrites them.
            /// </summary>
            private void ReleaseOpenNode(OpenNode openNode)
            {
                this._unusedOpenNodes.Enqueue(openNode);
            }

            /// <summary>
            /// Swaps two heap slots and then their HeapIndex values, so each node's stored index
            /// again matches the slot that now holds it.
            /// </summary>
            private static void SwapNodes(ref OpenNode n1, ref OpenNode n2)
            {
                Util.Swap(ref n1, ref n2);
                Util.Swap(ref n1.HeapIndex, ref n2.HeapIndex);
            }
        }
    }
}
