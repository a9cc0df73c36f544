using Halfling.Geometry;
using System;

namespace Halfling.Pathfinding
{
    /// <summary>
    /// Distances on a grid of cells.
    /// </summary>
    public static class GridTools
    {
        /// <summary>
        /// The cost of the cheapest unobstructed walk from cell to the nearest cell of area: straight
        /// steps only, or with diagonal steps where both axes still need to close. 0 inside area.
        /// </summary>
        public static float CalcGridDistanceBetween(IntVector2 cell, IntRect area, bool diagonalsAllowed,
                                                    float straightCost, float diagonalCost)
        {
            int dx = cell.X < area.Left ? area.Left - cell.X : cell.X >= area.Right ? cell.X - (area.Right - 1) : 0;
            int dy = cell.Y < area.Top ? area.Top - cell.Y : cell.Y >= area.Bottom ? cell.Y - (area.Bottom - 1) : 0;
            if (!diagonalsAllowed)
            {
                return (dx + dy) * straightCost;
            }
            int diagonal = Math.Min(dx, dy);
            return diagonal * diagonalCost + (Math.Max(dx, dy) - diagonal) * straightCost;
        }
    }
}
