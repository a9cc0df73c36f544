/*
 * A settings-free rules entry, serialized as TechProvider. Each CreateModule call builds a new
 * AITechProviderModule and ignores the parameters.
 */
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.CommsModules
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "TechProvider")]
	internal class AITechProviderModuleRules : AICommsModuleRules
	{
		public override AICommsModule CreateModule(AIParameters parameters)
		{
			return new AITechProviderModule();
		}
	}
}
