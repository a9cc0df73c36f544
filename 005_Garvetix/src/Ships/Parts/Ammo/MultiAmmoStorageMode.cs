/*
 * Eight orders for spreading ammo over several storages: by position, capacity or amount, evenly,
 * or randomly.
 */
namespace Garvetix.Ships.Parts.Ammo;

internal enum MultiAmmoStorageMode : int
{
	InOrder = 0, InReverseOrder = 1, PrioritizeMostEmptyCapacity = 2, PrioritizeLeastEmptyCapacity = 3,
	PrioritizeMostAmmo = 4, PrioritizeLeastAmmo = 5, DistributeEvenly = 6, DistributeRandomly = 7
}
