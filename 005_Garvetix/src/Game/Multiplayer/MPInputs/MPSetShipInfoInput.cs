/*
 * Sets a ship's name, author and description for multiplayer play. The constructor rejects a null
 * ship or any null string. Execute writes all three fields whenever the player can command the
 * ship or force is set.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetShipInfo")]
    internal class MPSetShipInfoInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public string ShipName { get; private set; }

        [Serialize]
        public string Author { get; private set; }

        [Serialize]
        public string Description { get; private set; }

        public MPSetShipInfoInput(Ship ship, string shipName, string author, string description)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            if (shipName == null)
            {
                throw new ArgumentNullException("shipName");
            }
            if (author == null)
            {
                throw new ArgumentNullException("author");
            }
            if (description == null)
            {
                throw new ArgumentNullException("description");
            }
            Ship = ship;
            ShipName = shipName;
            Author = author;
            Description = description;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // There is no sim-existence check here; only the ship and the permission are checked.
            if (Ship != null && (force || Ship.Commands.IsCommandableBy(playerIndex)))
            {
                // Only the name goes through SanitizeShipName; author and description are stored
                // exactly as sent.
                Ship.Metadata.ShipName = TextUtils.SanitizeShipName(ShipName);
                Ship.Metadata.Author = Author;
                Ship.Metadata.Description = Description;
            }
        }
    }
}
