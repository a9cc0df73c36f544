/*
 * Purposes of the ship dialog, plus seven sort orders that are implicitly numbered 0 to 6.
 */
namespace Garvetix.Gui;

internal enum ShipDialogMode : int
{
	Load = 0, Save = 1, Buy = 2, PlayTest = 3, Organize = 4
}

internal enum ShipSortMode : int
{
    Name, CostLow, CostHigh, CrewLeast, CrewMost, Newest, Oldest
}
