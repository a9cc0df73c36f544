/*
 * Serialized and hashed rules named "ExitSector" whose CreateModule returns a new
 * AIExitSectorModule with no destination chosen yet.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ExitSector")]
[ReflectivePortableHashing(Explicit = true)]
internal class AIExitSectorModuleRules : AIStrategyModuleRules
{
	[Serialize(Optional = true)]
	[PortableHash]
	public HashSet<ID<SimObjectSpawner>> AvoidableDoodadTags;

	[Serialize(Optional = true)]
	[PortableHash]
	public float AvoidableDoodadBuffer;

	public override AIStrategyModule CreateModule(AIParameters parameters)
	{
		return new AIExitSectorModule();
	}
}
