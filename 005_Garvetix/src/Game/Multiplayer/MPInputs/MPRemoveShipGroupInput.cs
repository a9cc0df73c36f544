/*
 * A serialized input that removes one control group number from a ship for the sending player.
 * ExecuteLocalImmediate applies it at once, using the local player's index and ID. Execute maps
 * the sender's MessengerID to a metadata key and removes Group from that key's groups.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "RemoveShipGroup")]
    class MPRemoveShipGroupInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }
        [Serialize]
        public int Group { get; private set; }

        protected MPRemoveShipGroupInput() { }

        public MPRemoveShipGroupInput(Ship ship, int group)
        {
            Ship = ship;
            Group = group;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            // Runs the confirmed path directly, with no extra checks.
            Execute(game, game.LocalPlayerIndex, game.NetManager.LocalPlayerID, false);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (Ship is null)
            {
                return;
            }
            MetadataPlayerKey mpk = game.Mode.GetMetadataPlayerKey(playerID);
            // If the player has no groups on this ship, nothing changes.
            if (Ship.Metadata.ControlGroupsByPlayer.TryGetValue(mpk, out var groups))
            {
                groups.Remove(Group);
            }
        }
    }
}
