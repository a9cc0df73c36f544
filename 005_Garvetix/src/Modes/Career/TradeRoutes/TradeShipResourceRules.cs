/*
 * Holds one resource a trade ship may carry, with its selection weight and the quantity range to
 * draw from. TradeShipRules adds each entry to its roulette wheel under RandomWeight.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.TradeRoutes
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class TradeShipResourceRules
	{
		[Serialize, PortableHash]
		public ID<ResourceRules> ResourceType;
		[Serialize, PortableHash]
		public float RandomWeight;
		[Serialize, PortableHash]
		public Range<float> RandomQuantity;
	}
}
