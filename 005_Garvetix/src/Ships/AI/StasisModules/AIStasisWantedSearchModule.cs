/*
 * Lets a ship that is heading into a wanted search area keep that destination through stasis and
 * then resume moving to it. On entry it records the target of the ship's confirmed MoveCommand
 * when the target is inside the closest search area. On leaving it queues a new MoveCommand to
 * that target if the target is still inside an area.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Linq;

namespace Garvetix.Ships.AI.StasisModules
{
    [ReflectiveSerialization(Explicit = true)]
    class AIStasisWantedSearchModule : AIStasisModule
    {
        public AIStasisWantedSearchModuleRules Rules { get; }

        /// <summary>
        /// Serialized so the destination survives a save made while the ship is in stasis.
        /// </summary>
        [Serialize(Optional = true)]
        Vector2? _dest;

        StasisSpawner.DestAvoidanceState _avoidState;

        public AIStasisWantedSearchModule(AIStasisWantedSearchModuleRules rules)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));

            Rules = rules;
        }

        public override bool OnEnteringStasis(Ship ship, StasisSpawner spawner, SimRoot sim, bool alreadyActioned)
        {
            // All the conditions must hold: no earlier module has acted, the mode is career, the
            // confirmed command is a move with a location, and that location lies in the search
            // area closest to the ship.
            if (!alreadyActioned &&
                sim.Mode is CareerSimModeManager mm &&
                ship.Commands.CurConfirmedCommand is MoveCommand moveCmd &&
                moveCmd.Location is Vector2 dest &&
                mm.Wanted.GetClosestWantedSearchArea(ship.Metadata.PlayerIndex, ship.DetWorldCenter) is Circle wantedArea &&
                wantedArea.Contains(ref dest))
            {
                _dest = dest;
                return true;
            }

            // Cleared on any failed check, so an earlier destination is never reused.
            _dest = null;

            return false;
        }

        public override bool OnLeavingStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned)
        {
            // The area is checked again with the spawner's allegiance and location, because it may
            // have moved or ended during stasis.
            if (!alreadyActioned && _dest is Vector2 dest &&
                ship.Sim.Mode is CareerSimModeManager mm &&
                mm.Wanted.GetClosestWantedSearchArea(spawner.ObjectAllegiance, spawner.Location) is Circle wantedArea &&
                wantedArea.Contains(ref dest))
            {
                ship.Commands.EnqueueCommand(new MoveCommand(
                    ship, ship.Commands.AllocGlobalCommandID(true), dest,
                    null, CollisionAvoidanceFlags.All), false, true);
                // True tells the caller that this module acted on leaving stasis.
                return true;
            }

            return false;
        }
    }
}
