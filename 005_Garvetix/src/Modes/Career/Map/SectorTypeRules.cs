/*
 * Holds the data for one sector type. Its ID is what spawners write into a node's SectorTypeID,
 * and the other fields give its display name key and the rules for systems, trade routes, delivery
 * missions, backgrounds and encounters in nodes of that type.
 */
using System.Collections.Generic;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Modes.Career.Encounter;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.TradeRoutes;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Map;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class SectorTypeRules {
	[Serialize] [PortableHash]
	public ID<SectorTypeRules> ID;
	/// <summary>
	/// Serialized but, unlike the other fields, left out of the portable hash.
	/// </summary>
	[Serialize]
	public KeyString NameKey;
	
	[Serialize(Optional = true), PortableHash]
	public HashSet<ID<SimSpawner.SpawnFlag>> SpawnFlags;
	[Serialize] [PortableHash]
	public SimulationGenerator SystemGenerator;
	[Serialize] [PortableHash]
	public TradeRoutesRules TradeRoutes;
	[Serialize] [PortableHash]
	public ResourceDeliveryMissionRules ResourceDeliveryMissions;
	[Serialize(Optional = true), PortableHash]
	public ID<BackgroundStyleRules>[] BackgroundStyles;
	[Serialize] [PortableHash]
	public EncounterManagerRules EncounterRules;
}
