using System.Collections.Generic;

using Halfling.Collections;

namespace Halfling.Pathfinding
{
    public partial class AStarPathfinder<TNode>
    {
        static readonly OpenNodeComparer _comparer;

        /// <summary>
        /// Supplies the graph: each node's neighbours and the distances between nodes.
        /// </summary>
        protected readonly INodeProvider<TNode> _nodeProvider;

        // The search state. Nodes are closed once their distance is final; open nodes wait in
        // the queue, ordered by distance plus estimate.
        readonly HashSet<TNode> _closed = new();
        readonly HashSet<TNode> _open = new();
        readonly MinQueue<OpenNode> _openQueue = new(Comparer<OpenNode>.Create((a, b) => _comparer.Compare(a, b)));
        readonly Dictionary<TNode, float> _distancesFromStart = new();
        readonly Dictionary<TNode, TNode> _cameFrom = new();

        // The start nodes and target of the last search, for reuse when EnableCaching is on.
        readonly List<TNode> _prevStart = new();
        bool _hasPrevStart;
        TNode _prevEnd = default!;
        bool _hasPrevEnd;

        /// <summary>
        /// Scales the provider's distance estimate. Above 1 the search is faster but its paths may
        /// not be the shortest.
        /// </summary>
        public float HeuristicFactor { get; set; } = 1f;

        /// <summary>
        /// Whether a search from the same start nodes may continue from the previous search's state.
        /// </summary>
        public bool EnableCaching { get; set; } = true;

        /// <summary>
        /// True when the last search stopped at its iteration limit with nodes still to visit.
        /// </summary>
        public bool DidReachMaxIterations { get; protected set; }

        public AStarPathfinder(INodeProvider<TNode> nodeProvider)
        {
            _nodeProvider = nodeProvider ?? throw new System.ArgumentNullException(nameof(nodeProvider));
        }

        private readonly partial struct OpenNode
        {
            public readonly TNode Node;
            public readonly float TotalEstimatedCost;
        }
    }
}
