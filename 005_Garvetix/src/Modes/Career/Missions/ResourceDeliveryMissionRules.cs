/*
 * Describes resource delivery missions as data: a time limit, a mission count per station, reward
 * money per unit of sell price with a rounding multiple, and weighted delivery types that each set
 * a resource and a quantity range.
 */
using Garvetix.Resources;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Garvetix.Modes.Career.Missions
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class ResourceDeliveryMissionRules
	{
		/// <summary>
		/// Serialized but, unlike every other field here, not portable-hashed, so it does not
		/// change the hash.
		/// </summary>
		[Serialize] public Data.ID<MissionMetatype> Metatype;
		[Serialize] [PortableHash] public Time TimeLimit;
		[Serialize] [PortableHash] public int SimultaneousMissionsPerStation;
		[Serialize] [PortableHash] public float RewardMoneyPerSellPrice;
		[Serialize(Optional = true)] [PortableHash]
		public int RoundRewardMoneyToMultiple = 1;
		[Serialize] [PortableHash]
		public DeliveryTypeRules[] DeliveryTypes;


		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		public class DeliveryTypeRules
		{
			[Serialize] [PortableHash] public Data.ID<ResourceRules> ResourceType;
			[Serialize] [PortableHash] public Range<int> Quantity;
			[Serialize(Optional = true)] [PortableHash] public float RandomWeight = 1;
			[Serialize(Optional = true)] [PortableHash] public int RoundQuantityToMultiple = 1;
		}

	}
}
