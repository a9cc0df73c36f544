/*
 * Lets ammo jobs report which ammo type ID they handle.
 */
using Garvetix.Data;

namespace Garvetix.Ships.Crew.Jobs {
	internal interface IAmmoJob
	{
		ID<AmmoRules> AmmoTypeID { get; }
	}
}
