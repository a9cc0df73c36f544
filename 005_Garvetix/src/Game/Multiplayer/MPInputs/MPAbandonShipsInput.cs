/*
 * Serializable multiplayer input that gives up a set of ships: for each listed ship it unassigns
 * every assigned crew member, clears the ship's manual transfer and salvage jobs and sets its
 * metadata player index to -3. Null ships are skipped, and unless force is set, so are ships the
 * player cannot command or that no longer exist in the sim.
 */
using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "AbandonShips")]
    internal class MPAbandonShipsInput : MPInput
    {
        public override bool IsEmpty => Ships.Count == 0;

        [Serialize(ReadContentOnly = true)]
        public List<Ship> Ships { get; } = new List<Ship>();

        public MPAbandonShipsInput()
        {
        }

        public MPAbandonShipsInput(Ship ship)
        {
            Ships.Add(ship);
        }

        public MPAbandonShipsInput(IEnumerable<Ship> ships)
        {
            Ships.AddRange(ships);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // An empty list is an error here; RecordableSPManager.EnqueueInput checks IsEmpty and
            // drops such inputs before they are ever queued.
            if (Ships.Count == 0)
            {
                throw new Exception("Expected at least one ship.");
            }
            for (int i = 0; i < Ships.Count; i++)
            {
                Ship ship = Ships[i];
                if (ship == null || (!force && (!ship.Commands.IsCommandableBy(playerIndex) || !ship.ExistsInSim(game.Sim))))
                {
                    continue;
                }
                using TempList<CrewSoul> assignedCrew = TempList<CrewSoul>.Alloc(ship.Crew.Assigned);
                foreach (CrewSoul crew in assignedCrew)
                {
                    ship.Crew.UnassignCrew(crew);
                }
                ship.Resources.ClearAllManualTransferJobs();
                ship.Resources.ClearAllSalvageJobs();
                ship.Metadata.PlayerIndex = -3;
            }
        }
    }
}
