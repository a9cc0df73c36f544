/*
 * Byte-backed crew travel directions; None is 4, after the four moves.
 */
namespace Garvetix.Ships.Crew;

public enum TravelDirection : byte
{
	Up = 0, Left = 1, Right = 2, Down = 3, None = 4
}
