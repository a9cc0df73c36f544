using Garvetix.Ships.Crew;
using Halfling;
using Halfling.Serialization;

namespace Garvetix.Crew
{

// Ammo carried for the ammo fetch jobs (ammo consumers, fire extinguishers), beside the carried
// resources.
internal partial class CrewSoul
{
	// The quantity is clamped to the ammo type's carry limit; empty ammo skips the rules lookup.
	[Serialize(Optional = true)]
	public CarriedAmmo CarriedAmmo
	{
		get => p_carriedAmmo;
		set
		{
			if (value.Quantity > 0)
			{
				var ammoRules = GameApp.Rules.GetAmmoRules(value.Type);
				value.Quantity = Mathx.Clamp(value.Quantity, 0, ammoRules.MaxCarried);
			}
			if (value != p_carriedAmmo)
			{
				p_carriedAmmo = value;
				Form?.OnGraphicsRefreshNeeded();
			}
		}
	}

	CarriedAmmo p_carriedAmmo;
}
}
