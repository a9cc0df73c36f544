using Halfling.Geometry;
using Halfling.Performance;
using System;
using System.Collections.Generic;

namespace Halfling.Pathfinding
{
    public partial class AStarGridPathfinder
    {
        Fast3DArray<float> _costs;
        Fast2DArray<AdjacencyFlags> _adjacency;
        bool _diagonalsAllowed;

        // The search state, one entry per grid cell (indexed by coordinate plus XOffset/YOffset).
        // They are sized to the grid in use and cleared cheaply between searches.
        FastClear2DArray<bool> _closed;
        FastClear2DArray<float> _distancesFromStart;
        FastClear2DArray<IntVector2> _cameFrom;
        OpenNodeQueue _openQueue;

        // The areas of the last search, kept so a repeated search can be answered from its state.
        IntRect? _prevStart;
        IntRect? _prevEnd;

        /// <summary>
        /// Added to a cell's X to get its column in the grid, so grids can start at any coordinate.
        /// </summary>
        public int XOffset { get; set; }

        /// <summary>
        /// Added to a cell's Y to get its row in the grid.
        /// </summary>
        public int YOffset { get; set; }

        /// <summary>
        /// The cost of a straight step on an adjacency grid, and the unit of the distance estimate.
        /// </summary>
        public float StraightCost { get; set; } = 1f;

        /// <summary>
        /// The cost of a diagonal step on an adjacency grid.
        /// </summary>
        public float DiagonalCost { get; set; } = MathF.Sqrt(2f);

        /// <summary>
        /// Scales the distance estimate. Above 1 the search is faster but its paths may not be
        /// the shortest.
        /// </summary>
        public float HeuristicFactor { get; set; } = 1f;

        /// <summary>
        /// Weight of the tie-break that prefers cells near the straight line between start and end;
        /// 0 turns it off.
        /// </summary>
        public float CrossFactor { get; set; } = 0.001f;

        /// <summary>
        /// Whether a search from the same start to the same end may be answered from the state of
        /// the previous one.
        /// </summary>
        public bool EnableCaching { get; set; } = true;

        /// <summary>
        /// True when the last search stopped at its iteration limit with cells still to visit.
        /// </summary>
        public bool DidReachMaxIterations { get; private set; }

        /// <summary>
        /// A pathfinder over a grid of move costs (see Reset(Fast3DArray)).
        /// </summary>
        public AStarGridPathfinder(Fast3DArray<float> costs)
        {
            Reset(costs);
        }

        /// <summary>
        /// A pathfinder over a grid of allowed moves (see Reset(Fast2DArray, bool)).
        /// </summary>
        public AStarGridPathfinder(Fast2DArray<AdjacencyFlags> adjacency, bool diagonalsAllowed)
        {
            Reset(adjacency, diagonalsAllowed);
        }

        /// <summary>
        /// Makes the search arrays match the size of the grid in use, so a grid of another size
        /// can be given to Reset. Arrays of the right size are kept.
        /// </summary>
        void EnsureGridSize()
        {
            int width = this._adjacency != null ? this._adjacency.Width : this._costs.Height;
            int height = this._adjacency != null ? this._adjacency.Height : this._costs.Depth;
            if (this._closed != null && this._closed.Width == width && this._closed.Height == height)
            {
                return;
            }
            this._closed = new FastClear2DArray<bool>(width, height);
            this._distancesFromStart = new FastClear2DArray<float>(width, height);
            this._cameFrom = new FastClear2DArray<IntVector2>(width, height);
            this._openQueue = new OpenNodeQueue(this, width, height);
        }

        /// <summary>
        /// The nearest cell of end reachable from start, with its distance, or null when end cannot
        /// be reached within maxIterations. It runs the A* search steered toward end and stops at
        /// the first cell of end taken off the queue; with a consistent estimate that cell is the
        /// nearest, and its priority is its exact distance since the estimate inside end is 0.
        /// </summary>
        (IntVector2 Cell, float Distance)? FindCellDistancePair(IntRect start, IntRect end, int maxIterations)
        {
            // A repeat of the last search (same start and end) already has its answer closed.
            if (this.EnableCaching && this._prevStart == start && this._prevEnd == end)
            {
                (IntVector2 Cell, float Distance)? best = null;
                foreach (var cell in end)
                {
                    if (this._closed[cell.X + XOffset, cell.Y + YOffset])
                    {
                        float dist = this._distancesFromStart[cell.X + XOffset, cell.Y + YOffset];
                        if (best == null || dist < best.Value.Distance)
                        {
                            best = (cell, dist);
                        }
                    }
                }
                if (best != null)
                {
                    DidReachMaxIterations = false;
                    return best;
                }
            }

            foreach (var (cell, distance) in FindAllNodeDistancePairs(start, end, null, maxIterations, false))
            {
                if (end.Contains(cell))
                {
                    return (cell, distance);
                }
            }
            return null;
        }

        partial class OpenNode
        {
            public IntVector2 Point;
            public float TotalEstimatedCost;
            public int HeapIndex;
        }

        partial class OpenNodeQueue
        {
            OpenNode[] _heap;
            int _heapCount;
            readonly Queue<OpenNode> _unusedOpenNodes;
            readonly AStarGridPathfinder _pathfinder;
            readonly Fast2DArray<OpenNode> _nodesByPoint;
        }
    }
}
