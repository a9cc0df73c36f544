/*
 * Holds one station resource type and the range of its desired trade delta.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.TradeRoutes
{
	class StationResourceRules
	{
		[Serialize, PortableHash]
		public ID<ResourceRules> ResourceType;
		[Serialize, PortableHash]
		public Range<int> DesiredDelta;
	}
}
