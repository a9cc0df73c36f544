/*
 * Settings for one reputation title: its reputation value, localized name and tip keys,
 * wanted-level values, and multipliers on mission rewards, resource, crew and tech prices, and
 * wanted duration and search radius.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions.Rewards;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Timing;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class ReputationTitleRules
	{
		[Serialize] [PortableHash] public int Reputation;
		/// <summary>
		/// NameKey and TipKey are serialized but left out of the portable hash.
		/// </summary>
		[Serialize] public KeyString NameKey;
		[Serialize] public KeyString TipKey;
		/// <summary>
		/// These two have no initializer, so they default to zero, while every factor below
		/// defaults to 1.
		/// </summary>
		[Serialize(Optional = true)] [PortableHash] public int WantedPoliceCount;
		[Serialize(Optional = true)] [PortableHash] public float WantedPayoffMultiple;
		[Serialize(Optional = true)] [PortableHash] public float MissionMoneyRewardFactor = 1;
		[Serialize(Optional = true)] [PortableHash] public float ResourceBuyCostFactor = 1;
		[Serialize(Optional = true)] [PortableHash] public float ResourceSellCostFactor = 1;
		[Serialize(Optional = true)] [PortableHash] public float CrewBuyCostFactor = 1;
		[Serialize(Optional = true)] [PortableHash] public float TechBuyCostFactor = 1;
		[Serialize(Optional = true)] [PortableHash] public float WantedDurationFactor = 1;
		[Serialize(Optional = true)] [PortableHash] public float WantedSearchRadiusFactor = 1;
	}
}
