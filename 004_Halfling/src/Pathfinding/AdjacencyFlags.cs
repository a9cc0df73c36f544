using System;

namespace Halfling.Pathfinding
{
    /// <summary>
    /// The neighbours of a grid cell that can be reached from it: one bit per neighbour, clockwise
    /// from TopLeft (Y grows downward, so Top is the cell at Y - 1).
    /// </summary>
    [Flags]
    public enum AdjacencyFlags : byte
    {
        None = 0,
        TopLeft = 1,
        Top = 2,
        TopRight = 4,
        Right = 8,
        BottomRight = 16,
        Bottom = 32,
        BottomLeft = 64,
        Left = 128,
        Sides = Top | Bottom | Left | Right,
        Corners = TopLeft | TopRight | BottomLeft | BottomRight,
        All = 0xFF,
    }
}
