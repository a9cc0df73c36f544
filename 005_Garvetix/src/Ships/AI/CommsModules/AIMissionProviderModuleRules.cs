/*
 * A settings-free rules entry, serialized as MissionProvider. Each CreateModule call returns a
 * new, empty mission provider and ignores the parameters.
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
	[SerialDerivedType(TypeName = "MissionProvider")]
	internal class AIMissionProviderModuleRules : AICommsModuleRules
	{
		public override AICommsModule CreateModule(AIParameters parameters)
		{
			return new AIMissionProviderModule();
		}
	}
}
