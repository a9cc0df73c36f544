/*
 * Checks a grid pathfinder on a 3x3 grid whose centre can't be entered. It covers one shortest
 * path that detours around the centre, a full search from a corner that yields cells in
 * non-decreasing distance, and a capped search that gives up.
 */
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Pathfinding;
using Halfling.Performance;
using Xunit;

namespace Tests.Engine.Pathfinding;

public class AStarGridPathfinderTests
{
    // A 3x3 grid where no move leads into the centre cell.
    static Fast2DArray<AdjacencyFlags> GridWithBlockedCentre()
    {
        var grid = new Fast2DArray<AdjacencyFlags>(3, 3);
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
            {
                var flags = AdjacencyFlags.None;
                // A flag is set only when the neighbour exists and isn't (1,1); for example (1,0)
                // gets no Bottom, while the centre still keeps its own moves out.
                if (y > 0 && !(x == 1 && y - 1 == 1)) flags |= AdjacencyFlags.Top;
                if (y < 2 && !(x == 1 && y + 1 == 1)) flags |= AdjacencyFlags.Bottom;
                if (x > 0 && !(x - 1 == 1 && y == 1)) flags |= AdjacencyFlags.Left;
                if (x < 2 && !(x + 1 == 1 && y == 1)) flags |= AdjacencyFlags.Right;
                grid[x, y] = flags;
            }
        return grid;
    }

    [Fact]
    public void ShortestPath_GoesAroundBlockedCells_AndAllDistancesComeNearestFirst()
    {
        var pathfinder = new AStarGridPathfinder(GridWithBlockedCentre(), false) { CrossFactor = 0 };
        var path = new List<IntVector2>();

        // From (0,1) to (2,1) the detour takes four unit steps, for example via (0,0), (1,0) and
        // (2,0), and the path lists both ends, so it has five cells.
        float dist = pathfinder.FindShortestPath(new IntVector2(0, 1), new IntVector2(2, 1), path);

        Assert.Equal(4f, dist);
        Assert.Equal(5, path.Count);
        Assert.Equal(new IntVector2(0, 1), path[0]);
        Assert.Equal(new IntVector2(2, 1), path[4]);
        Assert.DoesNotContain(new IntVector2(1, 1), path);

        var distances = new Dictionary<IntVector2, float>();
        float last = 0;
        foreach (var (cell, d) in pathfinder.FindAllShortestPaths(new IntVector2(0, 0)))
        {
            Assert.True(d >= last);
            last = d;
            distances[cell] = d;
        }
        // Nine cells minus the unreachable centre leaves eight, so the start itself is yielded
        // too; (2,2) is four steps away around either side.
        Assert.Equal(8, distances.Count);
        Assert.Equal(4f, distances[new IntVector2(2, 2)]);

        // Reaching (2,2) needs four steps, so a cap of two iterations ends without a path and
        // reports infinity.
        Assert.Equal(float.PositiveInfinity, pathfinder.FindShortestPath(new IntVector2(0, 0), new IntVector2(2, 2), null, 2));
        Assert.True(pathfinder.DidReachMaxIterations);
    }
}
