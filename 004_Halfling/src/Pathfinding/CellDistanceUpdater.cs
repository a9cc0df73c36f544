using Halfling.Geometry;

namespace Halfling.Pathfinding
{
    /// <summary>
    /// Computes a queued cell's new total estimated cost for a search from
    /// <paramref name="start"/> to <paramref name="end"/>.
    /// </summary>
    public delegate float CellDistanceUpdater(AStarGridPathfinder pathfinder, IntRect start, IntRect end, IntVector2 point);
}
