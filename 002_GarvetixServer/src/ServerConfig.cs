/*
 * Reads server settings from the process command line, where each option is a flag followed by its
 * value. Every property is computed once, when the class is first used, and falls back to a
 * default or null when its flag is absent.
 */
using System;
using System.Linq;

using Halfling.Collections;
using Halfling.IO;

namespace Garvetix.Server
{
	public static class ServerConfig
	{
		public static int Port { get; } = GetPort();
		public const int DefaultPort = 35872;

		public static int AttachPort { get; } = GetAttachPort ();
		public const int DefaultAttachPort = 35872;

		public static int MaxPlayers { get; } = GetMaxPlayers ();
		public const int DefaultMaxPlayers = 1000;

		public static String Password { get; } = GetPassword ();

		public static String Banlist { get; } = GetBanlist ();

		private static int GetPort ()
		{
			var args = Environment.GetCommandLineArgs();
			int portIndex = args.IndexOf("--port");
			if (portIndex >= 0)
			{
				// UInt16.Parse limits the port to 0–65535. Any other value throws during type
				// initialization and surfaces as a TypeInitializationException on first use.
				return UInt16.Parse (args[portIndex + 1]);
			}
			else
			{
				return DefaultPort;
			}
		}

		private static int GetAttachPort ()
		{
			var args = Environment.GetCommandLineArgs ();
			int portIndex = args.IndexOf ("--attachport");
			if (portIndex >= 0)
			{
				return UInt16.Parse (args [portIndex + 1]);
			}
			else
			{
				return DefaultAttachPort;
			}
		}

		private static int GetMaxPlayers ()
		{
			var args = Environment.GetCommandLineArgs();
			int maxPlayersIndex = args.IndexOf("--maxplayers");
			if (maxPlayersIndex >= 0)
			{
				// Clamped to 65535: --maxplayers 70000 yields 65535, while 500 stays 500.
				return Math.Min (Int32.Parse (args[maxPlayersIndex + 1]), UInt16.MaxValue);
			}
			else
			{
				return DefaultMaxPlayers;
			}
		}

		private static String GetPassword ()
		{
			var args = Environment.GetCommandLineArgs();
			int passwordIndex = args.IndexOf ("--password");
			if (passwordIndex >= 0)
			{
				return args[passwordIndex + 1];
			}
			else
			{
				return "";
			}
		}

		private static String GetBanlist ()
		{
			var args = Environment.GetCommandLineArgs();
			int banlistIndex = args.IndexOf("--banlist");
			if (banlistIndex >= 0)
			{
				String path = args [banlistIndex + 1];
				if (!path.Contains ("://"))
				{
					path = "file://" + (String) (FilePath) new AbsolutePath (path);
				}
				return path;
			}
			else
			{
				return null;
			}
		}
	}
}
