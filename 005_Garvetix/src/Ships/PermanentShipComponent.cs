/*
 * Base for ship components tied to one ship, fixed at construction; a null ship throws.
 */
using System;
using Halfling.Serialization;

namespace Garvetix.Ships;

[ReflectiveSerialization(Explicit = true)]
internal abstract class PermanentShipComponent : ShipComponent
{
	public Ship Ship { get; }

	protected PermanentShipComponent(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		Ship = ship;
	}
}
