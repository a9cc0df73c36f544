/*
 * Byte flags for the eight neighbours, running clockwise from TopLeft; Sides is 170, Corners is 85
 * and All is 255.
 */
namespace Garvetix.Ships.Parts;

[System.Flags]
internal enum AdjacencyFlags : byte
{
    None = 0, TopLeft = 1, Top = 2, TopRight = 4, Right = 8, BottomRight = 16,
	Bottom = 32, BottomLeft = 64, Left = 128, Sides = Top|Bottom|Left|Right,
	Corners = TopLeft|TopRight|BottomLeft|BottomRight, All = 0xFF
}
