/*
 * Builds commands for a ship, possibly tentative ones, and decides how selection circles are drawn
 * around a target.
 */
using Garvetix.Ships.Commands;

namespace Garvetix.Ships.Special
{
	internal interface ISpecialCommandContext
	{
		Command CreateCommand(Ship commandedShip, bool isTentative);

		bool DrawContextCircle(Ship targetShip);

		bool SuppressTentativeSelectionCircle(Ship targetShip);
	}
}
