/*
 * A crew destination is either a point or a rect.
 */
namespace Garvetix.Ships.Crew;

internal enum DestinationType : int
{
	Point = 0, Rect = 1
}
