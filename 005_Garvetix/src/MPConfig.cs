/*
 * Holds multiplayer constants and works out the game and LAN broadcast ports. The "--port" and
 * "--broadcast-port" command-line arguments override the default ports. The other limits cap
 * players, teams, name lengths and ships per player.
 */
using System;
using Halfling.Collections;

namespace Garvetix
{
	static class MPConfig
	{
		public const int AppID = 10134640;

		public const int DefaultPort = 35862;
		/// <summary>
		/// The arguments are read again on each access. The value after the flag is parsed as
		/// ushort, so anything outside 0–65535 throws, and a flag given as the last argument throws
		/// an index error.
		/// </summary>
		public static int Port
		{
			get
			{
				string[] commandLine = Environment.GetCommandLineArgs();
				int portIndex = commandLine.IndexOf("--port");
				if (portIndex >= 0)
				{
					return ushort.Parse(commandLine[portIndex + 1]);
				}
				return DefaultPort;
			}
		}

		public const int DefaultLanBroadcastPort = 35863;
		public static int LanBroadcastPort
		{
			get
			{
				string[] commandLine = Environment.GetCommandLineArgs();
				int portIndex = commandLine.IndexOf("--broadcast-port");
				if (portIndex >= 0)
				{
					return ushort.Parse(commandLine[portIndex + 1]);
				}
				return DefaultLanBroadcastPort;
			}
		}

		public const int MaxPlayers = 8;
		/// <summary>
		/// 8 / 4 gives 2 teams.
		/// </summary>
		public const int Teams = MaxPlayers / 4;

		public const int MaxPlayerNameLength = 20;

		public const int MaxGameNameLength = 30;

		public const int MaxShipsPerPlayer = 5;
	}
}
