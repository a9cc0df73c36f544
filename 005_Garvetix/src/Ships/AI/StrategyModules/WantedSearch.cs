/*
 * Career-mode strategy module that sends a ship to search the wanted area closest to it. Each tick
 * it fetches the nearest search area for the ship's player. While the confirmed move still targets
 * an unsatisfied point inside that area, nothing changes. Otherwise it picks a random point in the
 * area, clamps it through the mode, and queues a move unless the point must be avoided. If the
 * ship can already see that point, the wanted state switches to searching there. Outside career
 * mode, or with no area, it returns false.
 */
using System;
using System.Collections.Generic;

using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Garvetix.Ships.Commands;
using Garvetix.Modes.Career;

using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules {
	[ReflectiveSerialization(Explicit = true)]
	class AIWantedSearchModule : AIStrategyModule {
		public AIWantedSearchModuleRules Rules { get; }


		public AIWantedSearchModule(AIWantedSearchModuleRules rules) {
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			Rules = rules;
		}


		public override bool OnAITick(Ship ship, ShipAI ai) {
			Circle searchArea;

			// searchArea is assigned after both early returns and before the only call.
			bool _HasValidSearchCommand() {
				return ship.Commands.CurConfirmedCommand is MoveCommand curMoveCommand
					&& curMoveCommand.Location is { } location
					&& searchArea.Contains(ref location)
					// If the command is satisfied or otherwise not valid, we should update our command.
					&& !curMoveCommand.IsSatisfied();
			}

			if (ship.Sim.Mode is not CareerSimModeManager career) {
				return false;
			}
			if (career.Wanted.GetClosestWantedSearchArea(ship.Metadata.PlayerIndex, ship.DetWorldCenter) is not {} closestArea) {
				return false;
			}
			searchArea = closestArea;


			if (!_HasValidSearchCommand()) {
				// Try to find a suitable spot to set up a new move command in.
				var newDestination = ship.Rand.PointInside(searchArea);
				// Clamping happens before the avoidance check, so the point that is tested is the
				// one that gets sent.
				ship.Sim.Mode.ClampAIDestination(ship, ref newDestination);

				if (!ship.Sim.ShouldAIAvoidLocation(newDestination, Rules.AvoidableDoodadTags, Rules.AvoidableDoodadBuffer)) {
					ship.Commands.EnqueueCommand(new MoveCommand(ship,
						ship.Commands.AllocGlobalCommandID(true), location: newDestination));
				}

				// Searched the WantedCircle? Update!
				if (ship.Sensors.DetWorldSightCircle.Contains(ref newDestination)) {
					career.Wanted.SwitchToSearching(ship.Metadata.PlayerIndex, newDestination);
				}
			}

			return true;
		} // OnAITick

		public override AIStrategyModule Clone(AIParameters parameters) {
			// The module keeps no per-ship state, so a clone needs only the shared rules.
			return new AIWantedSearchModule(Rules);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "WantedSearch")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIWantedSearchModuleRules : AIStrategyModuleRules {
		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<SimObjectSpawner>> AvoidableDoodadTags;
		[Serialize(Optional = true)]
		[PortableHash]
		public float AvoidableDoodadBuffer;

		public override AIStrategyModule CreateModule(AIParameters parameters) {
			return new AIWantedSearchModule(this);
		}
	}
}
