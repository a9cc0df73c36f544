using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Pathfinding;

namespace Garvetix.Ships.Crew.Pathing
{
    partial class PathManager
    {
        /// <summary>
        /// The shortest walk from any cell of <paramref name="start"/> to any cell of
        /// <paramref name="end"/>, weighing the traffic of registered paths when
        /// <paramref name="useTraffic"/> is set; null when no walk exists (or before any part is
        /// walkable). The path is not registered: RegisterPath adds its traffic.
        /// </summary>
        public CrewPath FindPath(IntRect start, IntRect end, bool useTraffic)
        {
            if (_pathfinders == null)
                return null;

            AStarGridPathfinder pathfinder = _pathfinders.Value;
            pathfinder.Reset(useTraffic ? _trafficCosts : _baseCosts);

            CrewPath path = CrewPath.Alloc();
            var members = (ICrewPathMembers)path;
            float length = pathfinder.FindShortestPath(start, end, members.GetGridPathList());
            if (float.IsPositiveInfinity(length))
            {
                members.OnReleased();
                return null;
            }

            members.SetLength(length);
            return path;
        }

        /// <summary>
        /// Every cell walkable from <paramref name="searchOrigin"/> with its walking cost, nearest
        /// first, up to <paramref name="maxSearchIterations"/> cells; nothing before any part is
        /// walkable.
        /// </summary>
        public IEnumerable<(IntVector2 Cell, float Cost)> SearchCellsFrom(IntRect searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue)
        {
            if (_pathfinders == null)
                yield break;

            AStarGridPathfinder pathfinder = _pathfinders.Value;
            pathfinder.Reset(useTraffic ? _trafficCosts : _baseCosts);
            foreach ((IntVector2 cell, float cost) in pathfinder.FindAllShortestPaths(searchOrigin, null, maxSearchIterations, true))
                yield return (cell, cost);
        }

        /// <summary>
        /// Spreads <paramref name="totalTraffic"/> evenly over the steps of the path, each step
        /// counted in the cell it leaves and in the direction it goes; a negative amount takes it
        /// off again.
        /// </summary>
        private void AddPathTraffic(CrewPath path, float totalTraffic)
        {
            var cells = ((ICrewPathMembers)path).GetGridPathList();
            int steps = cells.Count - 1;
            if (steps <= 0 || _traffic == null)
                return;

            float perStep = totalTraffic / steps;
            for (int i = 0; i < steps; i++)
            {
                IntVector2 from = cells[i];
                IntVector2 to = cells[i + 1];
                TravelDirection dir =
                    to.X < from.X ? TravelDirection.Left :
                    to.X > from.X ? TravelDirection.Right :
                    to.Y < from.Y ? TravelDirection.Up :
                    TravelDirection.Down;
                UpdateCellTraffic(from, dir, perStep);
            }
        }
    }
}
