/*
 * Whether a part toggle is shown first or last, valued 0 and 1.
 */
namespace Garvetix.Game;

internal enum PartToggleDisplayOrder : int
{
	First = 0, Last = 1
}
