/*
 * Serialized and hashed rules named "DeleteSelf", with no settings, that create
 * AIDeleteSelfModule.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeleteSelf")]
[ReflectivePortableHashing(Explicit = true)]
internal class AIDeleteSelfModuleRules : AIStrategyModuleRules
{
	public override AIStrategyModule CreateModule(AIParameters parameters)
	{
		return new AIDeleteSelfModule();
	}
}
