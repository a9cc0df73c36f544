/*
 * Resets a ship's battle damage record: for each listed ship it empties the destroyed-door list,
 * the destroyed-part list and the build history, and sets the killed-crew count to zero. Execute
 * does this one ship at a time. Unless force is set, it skips ships that are null, not commandable
 * by the sending player, or no longer in the simulation.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ClearDestroyed")]
    internal class MPClearDestroyedInput : MPInput
    {
        public override bool IsEmpty => Ships.Count == 0;

        /// <summary>
        /// The property has no setter, so this list instance stays for the life of the input and
        /// the constructors add to it rather than replace it.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        public List<Ship> Ships { get; } = new List<Ship>();

        public MPClearDestroyedInput() { }

        public MPClearDestroyedInput(Ship ship) : this()
        {
            Ships.Add(ship);
        }

        public MPClearDestroyedInput(IEnumerable<Ship> ships) : this()
        {
            Ships.AddRange(ships);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            for (int i = 0; i < Ships.Count; i++)
            {
                Ship ship = Ships[i];
                // Setting force skips every test here, including the null test and the check that
                // the ship is in the simulation.
                if (force || (ship != null && ship.Commands.IsCommandableBy(playerIndex) && ship.ExistsInSim(game.Sim)))
                {
                    ship.DestroyedDoors.Clear();
                    ship.DestroyedParts.Clear();
                    ship.Crew.KilledCrew = 0;
                    ship.BuildHistory.Clear();
                }
            }
        }
    }
}
