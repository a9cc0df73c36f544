/*
 * Strategy module that keeps a ship with the fleet leader named in its AI parameters. If the
 * leader is a live ship, it marks the leader's current command so formation followers match
 * arrival times, and it queues a follow command that keeps their relative rotation. If the leader
 * exists only in stasis, it moves to the stasis location. It returns false when there is no leader
 * ID or the ID is found in neither place.
 */
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules {
	[ReflectiveSerialization(Explicit = true)]
	class AIFollowFleetLeaderModule : AIStrategyModule {

		public override bool OnAITick(Ship ship, ShipAI ai) {
			Ship leaderShip;

			// This local function reads leaderShip, which is assigned before any call to it.
			bool _HasValidFollowCommand() {
				return ship.Commands.CurConfirmedCommand is FollowCommand c
					&& c.Target == leaderShip;
			}

			var leader = ai.Parameters?.FleetLeader;
			if (leader is not {} id) return false;

			var sim = ship.Sim;
			leaderShip = sim.Ships[id];
			if (leaderShip is not null) {
				if (leaderShip.Commands.CurConfirmedCommand is {} command)
					command.MatchArrivalTimesOfFormationFollowers = true;

				if (!_HasValidFollowCommand()) {
					// Follow the leader, but rotate with them.
					ship.Commands.EnqueueCommand(
						new FollowCommand(ship,
							ship.Commands.AllocGlobalCommandID(true), leaderShip,
							CollisionAvoidanceFlags.All
						) {
							RotationMode = FollowRotationMode.TargetRotationRelative,
							Rotation = leaderShip.FlightDirection - ship.FlightDirection
						}
					);
				}

				return true;
			}

			var leaderSS = sim.Stasis[id];
			if (leaderSS is not null) {
				// Any confirmed move with a location counts as valid, so the stasis location is
				// not re-sent while such a move is running.
				if (!_HasValidMoveCommand()) {
					ship.Commands.EnqueueCommand(new MoveCommand(ship,
						ship.Commands.AllocGlobalCommandID(true), leaderSS.Location));
				}
				return true;
			}

			return false;

			bool _HasValidMoveCommand() =>
				ship.Commands.CurConfirmedCommand is MoveCommand c
				&& c.Location.HasValue;
		}

		public override AIStrategyModule Clone(AIParameters parameters) {
			return new AIFollowFleetLeaderModule();
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "FollowFleetLeader")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIFollowFleetLeaderModuleRules : AIStrategyModuleRules {

		public override AIStrategyModule CreateModule(AIParameters parameters) {
			return new AIFollowFleetLeaderModule();
		}
	}
}
