/*
 * Offers techs only to human player ships that are not enemies of the callee. Clone returns a
 * fresh instance because the module has no fields.
 */
using Garvetix.Ships;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.CommsModules
{
	[ReflectiveSerialization(Explicit = true)]
	internal class AITechProviderModule : AICommsModule
	{
		public override bool? WillProvideTechs(Ship caller, Ship callee)
		{
			if (caller.IsEnemiesWith(callee))
			{
				return false;
			}
			return caller.IsHumanPlayerShip;
		}

		public override AICommsModule Clone(AIParameters parameters)
		{
			return new AITechProviderModule();
		}
	}
}
