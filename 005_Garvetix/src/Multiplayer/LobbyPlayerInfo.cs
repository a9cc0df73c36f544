/*
 * Lobby entry for one player, holding the player name, an optional game name, a messenger id and a
 * machine id. PlayerEP is not serialized and is set by the receiver from the sender's address.
 * CreateLocal builds this machine's entry from GameApp.Messenger and the platform, and
 * IsLocalPlayer compares against that same messenger id. Names are sanitized both in CreateLocal
 * and after deserializing, and a null GameName stays null.
 */
using System.Net;
using Halfling;
using Halfling.Network;
using Halfling.Platforms;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;

namespace Garvetix.Multiplayer {

    [ReflectiveSerialization(Explicit = true)]
    class LobbyPlayerInfo {
        public IPEndPoint PlayerEP;
        [Serialize] public string PlayerName;
        /// <summary>
        /// NullableSerializer handles both directions here, so GameName can travel as null.
        /// </summary>
        [Serialize(OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
        public string GameName;
        [Serialize] public MessengerID PlayerID;
        [Serialize] public MachineID MachineID;

        public bool IsLocalPlayer => PlayerID == GameApp.Messenger.UniqueID;

        public LobbyPlayerInfo() {
        }

        [GenericConstructor]
        public LobbyPlayerInfo(GenericSerialReader reader) {
            reader.ReflectiveRead(this);
            PlayerName = TextUtils.SanitizePlayerName(PlayerName);
            GameName = GameName != null ? TextUtils.SanitizeMPGameName(GameName) : null;
        }

        public static LobbyPlayerInfo CreateLocal(string playerName, string gameName = null) {
            return new LobbyPlayerInfo {
                PlayerName = TextUtils.SanitizePlayerName(playerName),
                GameName = gameName != null ? TextUtils.SanitizeMPGameName(gameName) : null,
                PlayerID = GameApp.Messenger.UniqueID,
                MachineID = App.Platform.MachineID
            };
        }
    }

}
