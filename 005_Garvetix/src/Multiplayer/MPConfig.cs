/*
 * Holds fixed multiplayer limits and network ports. The two port properties re-read the process
 * command line on every access: they return the value that follows their flag, or the default port
 * when the flag is absent.
 */
using Garvetix.Multiplayer;
using Halfling.Collections;
using System;

namespace Garvetix.Multiplayer
{
	static class MPConfig
	{
		public const int AppID = Garvetix.Server.ServerApp.AppID;
		public const int DefaultPort = 35862;
		public const int DefaultLanBroadcastPort = 35863;
		public const int MaxPlayers = 8;
		public const int MaxTeams = 4;
		public const int ObserverTeam = -1;
		public const int MaxPlayerNameLength = 20;
		public const int MaxGameNameLength = 30;
		public const int MaxChatTextLength = 200;
		public const int MaxShipsPerPlayer = 5;
		public static int Port
		{
			get
			{
				var args = Environment.GetCommandLineArgs();
				int portIndex = args.IndexOf("--port");
				// Parsing as ushort limits the port to 0–65535 before it is widened to int; for
				// example, "--port 40000" yields 40000.
				return portIndex < 0 ? DefaultPort : ushort.Parse(args[portIndex + 1]);
			}
		}
		public static int LanBroadcastPort
		{
			get
			{
				var args = Environment.GetCommandLineArgs();
				int portIndex = args.IndexOf("--broadcast-port");
				return portIndex < 0 ? DefaultLanBroadcastPort : ushort.Parse(args[portIndex + 1]);
			}
		}
	}
}
