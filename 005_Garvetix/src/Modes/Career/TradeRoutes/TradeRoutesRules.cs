/*
 * Holds the tuning values for career trade routes: limits on trade ships per endpoint and per
 * station, spawn timing and spawn distance, and the distance and speed thresholds for arrival. It
 * also holds the FTL removal delay and the station resource deltas. Every field is required and
 * hashed.
 */
using Halfling;
using Halfling.Serialization;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Localization;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Career.TradeRoutes
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class TradeRoutesRules
	{
		[Serialize, PortableHash]
		public float MaxTradeShipsPerEndpoint;
		[Serialize, PortableHash]
		public int MaxSimultaneousTradeShipsPerStation;
		[Serialize, PortableHash]
		public Range<Halfling.Timing.Time> TradeShipSpawnInterval;
		[Serialize, PortableHash]
		public float DestinationReachedDistance;
		[Serialize, PortableHash]
		public float DestinationReachedSpeed;
		[Serialize, PortableHash]
		public Halfling.Timing.Time FtlRemoveDelay;
		[Serialize, PortableHash]
		public float MinTradeShipSpawnDistFromEndpoints;

		/// <summary>
		/// Holds one entry for each resource that stations trade. Each entry pairs a resource type
		/// with its desired delta range.
		/// </summary>
		[Serialize, PortableHash]
		public StationResourceRules[] StationResourceTradeDeltas;
	}
}
