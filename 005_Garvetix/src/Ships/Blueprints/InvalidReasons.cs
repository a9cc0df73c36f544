/*
 * Bit flags for why a blueprint edit is invalid; reasons combine, so 5 means NotContiguous
 * together with MaxBordersExceeded.
 */
namespace Garvetix.Ships.Blueprints;

[System.Flags]
internal enum InvalidReasons : int
{
	None = 0, NotContiguous = 1, ProhibitedZones = 2, MaxBordersExceeded = 4,
	RequiredCategoriesNotMet = 8, CategorySlotsExceeded = 16, PartNotBuildable = 32,
	MinimumCategoriesNotMet = 64, ExistingPart = 128, CantRemoveLastPart = 256, Blocked = 512, NotAllowed = 1024
}
