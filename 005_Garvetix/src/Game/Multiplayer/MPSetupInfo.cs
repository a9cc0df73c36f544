/*
 * Builds the multiplayer roster of (ID, team, name) entries: the local messenger first, then each
 * remote connection in order. Each team is the index of the MPPlayerInit whose PlayerID matches.
 * An ID with no match takes the lowest index that no earlier entry holds, and uses the name at
 * that index.
 */
using System.Collections.Generic;
using System.Linq;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer
{
    [ReflectiveSerialization(Explicit = true)]
    class MPSetupInfo
    {
        public MPSetupInfo() { }

        public MPSetupInfo(NetworkMessenger mes, List<MPPlayerInit> players)
        {
            Players = new List<(MessengerID, int, string)>();

            (MessengerID, int, string) makePlayerEntry(MessengerID playerID)
            {
                int i = players.FindIndex(p => p.PlayerID == playerID);
                if (i < 0)
                {
                    // For example, with inits for A and B, local A gets 0. Unmatched remote C then
                    // finds 0 taken and gets 1, with B's name.
                    for (int j = 0; j < players.Count; j++)
                    {
                        if (Players.All(p => p.Item2 != j))
                        {
                            i = j;
                            break;
                        }
                    }
                }
                string name = players[i].Name;
                return (playerID, i, name);
            }

            Players.Add(makePlayerEntry(mes.UniqueID));
            foreach (var c in mes.RemoteConnections)
            {
                Players.Add(makePlayerEntry(c.TargetID));
            }
        }

        [Serialize(ReadContentOnly = true)]
        public readonly List<(MessengerID Player, int Team, string Name)> Players = new List<(MessengerID, int, string)>();
    }
}
