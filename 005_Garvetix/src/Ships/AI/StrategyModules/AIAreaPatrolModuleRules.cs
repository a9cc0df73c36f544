using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules;

/// <summary>
/// Serialized and hashed rules named "AreaPatrol" that create AIAreaPatrolModule instances sharing
/// this object.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "AreaPatrol")]
[ReflectivePortableHashing(Explicit = true)]
internal class AIAreaPatrolModuleRules : AIStrategyModuleRules
{
	/// <summary>
	/// Used when the AI parameters give no patrol radius.
	/// </summary>
	[Serialize]
	[PortableHash]
	public float DefaultPatrolRadius;

	/// <summary>
	/// Tags and buffer are passed to sim.ShouldAIAvoidLocation to reject patrol points.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public HashSet<ID<SimObjectSpawner>> AvoidableDoodadTags;

	[Serialize(Optional = true)]
	[PortableHash]
	public float AvoidableDoodadBuffer;

	public override AIStrategyModule CreateModule(AIParameters parameters)
	{
		return new AIAreaPatrolModule(this);
	}
}
