/*
 * Gives the anticipated ammo amount for a given storage.
 */
namespace Garvetix.Ships.Parts.Ammo;

internal interface IAnticipatedAmmoSource
{
	int GetAnticipatedAmmoFor(IAmmoStorage storage);
}
