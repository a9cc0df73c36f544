/*
 * Self-destructs a list of whole ships for multiplayer play, with every ship using the same
 * Duration (default 5). Unless force is set, a ship is skipped when it is null, when the player
 * fails the permission check for the current mode, or when the ship is not in the sim. Skipped
 * ships do not stop the loop, so the rest of the list is still processed.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SelfDestructShips")]
    internal class MPSelfDestructShipsInput : MPInput
    {
        public override bool IsEmpty
        {
            get
            {
                // Matches the error case in Execute, so empty inputs can be caught before they
                // run.
                return this.Ships.Count == 0;
            }
        }

        [Serialize(ReadContentOnly = true)]
        public List<Ship> Ships { get; } = new List<Ship>();

        [Serialize]
        public Time Duration { get; set; } = (5f);

        public MPSelfDestructShipsInput()
        {
        }

        public MPSelfDestructShipsInput(Ship ship)
        {
            this.Ships.Add(ship);
        }

        public MPSelfDestructShipsInput(IEnumerable<Ship> ships)
        {
            this.Ships.AddRange(ships);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (this.Ships.Count == 0)
            {
                // An input with no ships is treated as an error, not as a no-op.
                throw new Exception("Expected at least one ship.");
            }
            for (int i = 0; i < this.Ships.Count; i++)
            {
                Ship ship = this.Ships[i];
                if (!force)
                {
                    if (ship == null)
                    {
                        continue;
                    }
                    // If the mode allows unlimited self-destruct, IsCommandableBy is the check;
                    // otherwise CanExecuteCommandsFrom is required.
                    if ((!game.Sim.Mode.AllowUnlimitedSelfDestruct()) ? (!ship.Commands.CanExecuteCommandsFrom(playerIndex)) : (!ship.Commands.IsCommandableBy(playerIndex)))
                    {
                        continue;
                    }
                    if (!ship.ExistsInSim(game.Sim))
                    {
                        continue;
                    }
                }
                // Every ship that passes the checks gets the same Duration.
                ship.SelfDestruct(this.Duration);
            }
        }
    }
}
