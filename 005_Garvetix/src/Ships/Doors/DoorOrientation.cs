/*
 * Door orientation, either horizontal (0) or vertical (1).
 */
namespace Garvetix.Ships.Doors;

internal enum DoorOrientation : int
{
	Horizontal = 0, Vertical = 1
}
