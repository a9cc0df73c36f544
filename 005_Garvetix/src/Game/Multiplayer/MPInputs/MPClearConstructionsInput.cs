/*
 * Serializable input that cancels every construction on a ship, with a flag chosen when the input
 * is built deciding whether blueprints are reverted too.
 */
using System;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ClearConstructions")]
    internal class MPClearConstructionsInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public bool RevertBlueprints { get; private set; }

        public MPClearConstructionsInput(Ship ship, bool revertBlueprints)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            Ship = ship;
            RevertBlueprints = revertBlueprints;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // The command is ignored when the sending player cannot command the ship or the ship
            // no longer exists in the sim. A ship with no construction manager is left alone as
            // well.
            if (Ship != null && Ship.ExistsInSim(game.Sim) && Ship.Commands.IsCommandableBy(playerIndex))
            {
                // Prepurchased resources are always refunded. RevertBlueprints decides whether
                // blueprints are reverted as well.
                Ship.OptionalConstructionManager?.CancelAll(true, RevertBlueprints);
            }
        }
    }
}
