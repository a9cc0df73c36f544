/*
 * Part input is off, on only for the selected ship, or on.
 */
namespace Garvetix.Simulation;

internal enum PartInputMode : int
{
	Off = 0, SelectedShipOnly = 1, On = 2
}
