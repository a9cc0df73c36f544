/*
 * Answers trade, construction-help and oxygen-refill requests for an AI ship using the flags in
 * its shared rules. Trade and construction help are refused while the callee prepares an FTL jump,
 * or when the caller is its enemy.
 */
using Garvetix.Crew;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.AI.CommsModules
{
	[ReflectiveSerialization(Explicit = true)]
	internal class AITradeModule : AICommsModule
	{
		public AITradeModuleRules Rules { get; }

		public AITradeModule(AITradeModuleRules rules)
		{
			if (rules == null)
			{
				throw new ArgumentNullException("rules");
			}
			Rules = rules;
		}

		public override bool? WillTrade(Ship caller, Ship callee)
		{
			if (callee.Ftl.IsPreparingToJump)
			{
				return false;
			}
			if (caller.IsEnemiesWith(callee))
			{
				return false;
			}
			// Human and NPC callers are checked against separate flags.
			if (caller.IsHumanPlayerShip)
			{
				return Rules.AllowHumanTrade;
			}
			return Rules.AllowNpcTrade;
		}

		public override bool? WillHelpWithConstruction(Ship caller, Ship callee)
		{
			return Rules.HelpWithConstruction && !callee.Ftl.IsPreparingToJump && !caller.IsEnemiesWith(callee);
		}

		public override bool? WillAllowO2Refill(Ship ship, CrewSoul crew)
		{
			// Enemy status is checked against the crew member's player index, not against a ship.
			return Rules.AllowO2Refill && !ship.IsEnemiesWith(crew.PlayerIndex);
		}

		public override AICommsModule Clone(AIParameters parameters)
		{
			// The clone shares the same rules instance.
			return new AITradeModule(Rules);
		}
	}
}
