/*
 * Eight flight directions running clockwise from UpLeft at 0 to Left at 7.
 */
namespace Garvetix.Ships;

public enum ShipFlightDirection
{
	UpLeft = 0, Up = 1, UpRight = 2, Right = 3, DownRight = 4,
	Down = 5, DownLeft = 6, Left = 7
}
