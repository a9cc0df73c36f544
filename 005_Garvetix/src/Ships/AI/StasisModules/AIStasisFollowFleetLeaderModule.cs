/*
 * Moves a stasis spawner toward its fleet leader on each stasis update, whether the leader is an
 * active ship or is itself in stasis.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.AI.StasisModules
{
    [ReflectiveSerialization(Explicit = true)]
    class AIStasisFollowFleetLeaderModule : AIStasisModule
    {
        public AIStasisFollowFleetLeaderModuleRules Rules { get; }

        public AIStasisFollowFleetLeaderModule(AIStasisFollowFleetLeaderModuleRules rules)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));

            Rules = rules;
        }

        /// <summary>
        /// Passed by ref to MoveTowards so avoidance progress carries from one update to the next;
        /// it has no Serialize attribute.
        /// </summary>
        StasisSpawner.DestAvoidanceState _avoidState;

        public override bool StasisUpdate(SimRoot sim, StasisSpawner spawner, AIParameters parameters, Halfling.Timing.Time interval)
        {
            // A module with no parameters or no fleet leader does nothing and reports false.
            if (parameters?.FleetLeader is not ObjectID leaderID) return false;

            // Looks the leader up as a live ship first, then as a stasis spawner; null means
            // neither exists.
            Halfling.Geometry.Vector2? _GetLeaderLoc()
            {
                if (sim.Ships[leaderID] is Ship ship) return ship.DetWorldCenter;
                else if (sim.Stasis[leaderID] is StasisSpawner spawner) return spawner.Location;
                else return null;
            }

            if (_GetLeaderLoc() is not Halfling.Geometry.Vector2 leaderLoc) return false;

            // A speed set in the parameters overrides the rules' DefaultStasisSpeed.
            spawner.MoveTowards(
                leaderLoc,
                parameters.StasisSpeed ?? Rules.DefaultStasisSpeed,
                sim, interval,
                Rules.AvoidableDoodadTags, isDest: true, ref _avoidState,
                Rules.AvoidableDoodadBuffer);

            // True only after a move toward a leader it found.
            return true;
        }
    }
}
