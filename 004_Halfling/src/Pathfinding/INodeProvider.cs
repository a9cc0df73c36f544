using System.Collections.Generic;

namespace Halfling.Pathfinding
{
    /// <summary>
    /// The graph an AStarPathfinder searches.
    /// </summary>
    public interface INodeProvider<TNode>
    {
        /// <summary>
        /// The nodes one step away from node.
        /// </summary>
        IEnumerable<TNode> GetAdjacentNodes(TNode node);

        /// <summary>
        /// A guess of the distance between two nodes that never exceeds the real one, so the
        /// search still finds shortest paths.
        /// </summary>
        float EstimateDistanceBetween(TNode node1, TNode node2);

        /// <summary>
        /// The cost of the step between two adjacent nodes. By default the estimate, which is exact
        /// for neighbours on a uniform grid.
        /// </summary>
        float GetDistanceBetween(TNode node1, TNode node2) => EstimateDistanceBetween(node1, node2);
    }
}
