/*
 * Bit flags for what a part targetor may pick; 3 means ships and parts.
 */
namespace Garvetix.Game;

[System.Flags]
internal enum PartTargetorTypes : int
{
	Ships = 1, Parts = 2, ShipLocalPoint = 4
}
