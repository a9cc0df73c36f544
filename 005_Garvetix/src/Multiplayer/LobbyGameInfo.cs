/*
 * Lobby description of one hosted game: names, player counts, mode, rules, version, mods and
 * status. EndPoint has no Serialize mark, and the receiver fills it in from the sender's address.
 * Reading through the reader constructor sanitizes the game name and host name.
 */
using System.Collections.Generic;
using System.Net;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Multiplayer {

    [ReflectiveSerialization(Explicit = true)]
    class LobbyGameInfo {
        public IPEndPoint EndPoint;
        public List<IPEndPoint> P2PEndPoints;
        [Serialize] public string GameName;
        [Serialize] public string HostName;
        [Serialize] public int CurPlayers, MaxPlayers;
        [Serialize] public string Mode;
        [Serialize] public int? OfficialRuleset;
        [Serialize] public List<(string, int)> ModeSettings;
        [Serialize] public string GameVersion;
        [Serialize] public int RulesHash;
        [Serialize] public HashSet<ModData> Mods;
        [Serialize] public bool IsClosed, IsInProgress;
        [Serialize] public System.TimeSpan? TimeRemaining;
        [Serialize] public bool HasPassword;

        public LobbyGameInfo() {
        }

        [GenericConstructor]
        public LobbyGameInfo(GenericSerialReader reader) {
            reader.ReflectiveRead(this);
            GameName = TextUtils.SanitizeMPGameName(GameName);
            HostName = TextUtils.SanitizePlayerName(HostName);
        }
    }

}
