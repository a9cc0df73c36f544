/*
 * Settings for system visit missions: a fame prerequisite for each low tier, keyed by tier number,
 * plus the reward spawners to use; Metatype is serialized but not portable-hashed.
 */
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Missions.Rewards;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class SystemVisitMissionsRules
	{
		[Serialize] public Data.ID<MissionMetatype> Metatype;
		[Serialize] [PortableHash]
		[KeyValuePairNames(Key = "Tier", Value = "Fame")]
		public Dictionary<int, int> FamePrereqPerLowTier;
		[Serialize] [PortableHash]
		public List<RewardSpawner> Rewards;
	}
}
