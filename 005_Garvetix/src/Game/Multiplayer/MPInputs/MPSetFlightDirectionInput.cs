/*
 * Sets a ship's flight direction for multiplayer play. It uses the same two steps as the other
 * metadata inputs. ExecuteLocalImmediate updates only the Displayed part of the stored MPValue as
 * a preview. Execute then stores a new MPValue built from the sent direction.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetFlightDirection")]
    internal class MPSetFlightDirectionInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public ShipFlightDirection FlightDirection { get; private set; }

        public MPSetFlightDirectionInput(Ship ship, ShipFlightDirection flightDirection)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            Ship = ship;
            FlightDirection = flightDirection;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            if (Ship.ExistsInSim(game.Sim))
            {
                // Only Displayed changes; the value is assigned back through the property.
                var value = Ship.Metadata.FlightDirection;
                value.Displayed = FlightDirection;
                Ship.Metadata.FlightDirection = value;
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // The ship must be non-null even when force is set. Without force, the player must be
            // able to command the ship, and the ship's Sim must be this game's sim.
            if (Ship != null && (force || (Ship.Commands.IsCommandableBy(playerIndex) && Ship.Sim == game.Sim)))
            {
                // Replaces the whole MPValue, so any preview from ExecuteLocalImmediate is
                // overwritten.
                Ship.Metadata.FlightDirection = new MPValue<ShipFlightDirection>(FlightDirection);
            }
        }
    }
}
