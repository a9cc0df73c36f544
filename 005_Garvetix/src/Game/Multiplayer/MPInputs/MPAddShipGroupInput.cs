/*
 * Serializable input that adds a ship to one of the sending player's numbered control groups,
 * storing the group number in a per-player set on the ship's metadata.
 */
using System.Collections.Generic;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "AddShipGroup")]
    internal class MPAddShipGroupInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public int Group { get; private set; }

        protected MPAddShipGroupInput()
        {
        }

        public MPAddShipGroupInput(Ship ship, int group)
        {
            Ship = ship;
            Group = group;
        }

        /// <summary>
        /// The control group is applied in full locally at once, using the local player's index and
        /// ID, instead of waiting for the input tick.
        /// </summary>
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            Execute(game, game.LocalPlayerIndex, game.NetManager.LocalPlayerID);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (Ship != null)
            {
                MetadataPlayerKey metadataPlayerKey = game.Mode.GetMetadataPlayerKey(playerID);
                // The set is created the first time this player key is seen; because it is a set,
                // adding a group the ship is already in changes nothing.
                if (!Ship.Metadata.ControlGroupsByPlayer.TryGetValue(metadataPlayerKey, out var groups))
                {
                    Ship.Metadata.ControlGroupsByPlayer.Add(metadataPlayerKey, groups = new HashSet<int>());
                }
                groups.Add(Group);
            }
        }
    }
}
