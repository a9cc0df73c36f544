/*
 * Describes the network session that every machine receives: the team flag, the human player
 * entries and the sender's desync-debugging setting.
 */
using System.Collections.Generic;
using System.Linq;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	[ReflectiveSerialization(Explicit = true)]
	internal class MPNetworkSetupInfo
	{
		[Serialize]
		public bool HasTeams;

		[Serialize]
		public readonly List<MPNetworkPlayerSetupInfo> Players = new List<MPNetworkPlayerSetupInfo>();

		[Serialize]
		public readonly bool EnableDesyncDebugging = DynamicConfig.Instance.EnableDesyncDebugging;

		public MPNetworkSetupInfo(bool hasTeams)
		{
			HasTeams = hasTeams;
		}

		public MPNetworkSetupInfo(ConnectionSet<RemoteConnection> connections, List<MPPlayerInit> players, bool hasTeams)
		{
			for (int i = 0; i < players.Count; i++)
			{
				var init = players[i];
				if (init.IsHuman)
				{
					// The host is never marked as left; any other human without a live connection
					// is.
					bool hasLeft = !init.IsHost && !connections.Contains(init.PlayerID);
					// The index is the position in the full list, so an AI at slot 1 leaves humans
					// at 0 and 2.
					var setup = new MPNetworkPlayerSetupInfo(init.PlayerID, i, init.Name, init.IsHost, hasLeft);
					Players.Add(setup);
				}
			}
			HasTeams = hasTeams;
		}
	}
}
