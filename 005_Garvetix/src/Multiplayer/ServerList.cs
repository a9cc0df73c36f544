/*
 * Manages the server list the player picks from: official servers, replaced as a whole by a
 * download, followed by custom servers kept in settings. Both lists share one combined index space
 * with official servers first, which GetServer, GetServerIndex and the saved default index all
 * use. A change in the official count therefore shifts every custom server's index, and
 * OfficialServersUpdated signals such changes.
 */
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Collections;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Logging;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Multiplayer
{
	[ReflectiveSerialization(Explicit = true)]
	class ServerInfo
	{
		[Serialize]
		public string Name;
		[Serialize]
		public string Address;
		[Serialize(Optional = true)]
		public int? Port;
		[Serialize(Optional = true)]
		public string Password;

		public ServerInfo(string name, string address, int? port = null, string password = null)
		{
			Name = name;
			Address = address;
			Port = port;
			Password = password;
		}
	}

	static class ServerListManager
	{
		public static event EventHandler<EventArgs>? OfficialServersUpdated;

		private static readonly List<ServerInfo> s_officialServers = new List<ServerInfo>();
		public static ReadOnlyCollection<ServerInfo> OfficialServers { get; } = s_officialServers.AsReadOnly();

		public static int ServerCount => s_officialServers.Count + Settings.CustomServers.Count;

		public static List<ServerInfo> CustomServers => Settings.CustomServers;
		public static IEnumerable<ServerInfo> AllServers
		{
			get
			{
				foreach (var server in s_officialServers)
					yield return server;
				foreach (var server in Settings.CustomServers)
					yield return server;
			}
		}

		public static int DefaultServerIndex
		{
			get => Settings.DefaultServer;
			set => Settings.DefaultServer = value;
		}

		/// <summary>
		/// Because this is async void, callers can't await it or catch its errors. A failed
		/// download or parse is logged, and the list is cleared only after a successful read, so
		/// the previous official list stays.
		/// </summary>
		public static async void DownloadOfficialServers(string serversUrl)
		{
			try
			{
				var stream = await Halfling.Util.DownloadFileAsync(serversUrl);
				using TextReader reader = new StreamReader(stream);
				var otFile = new OTFile(reader);
				var servers = App.ObjectTextSerializer.ReadFromPath<ServerInfo[]>(otFile, "OfficialServers");

				s_officialServers.Clear();
				s_officialServers.AddRange(servers);

				// The sender is null because the class is static and has no instance to pass.
				OfficialServersUpdated?.Invoke(null, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}

		public static ServerInfo? GetDefaultServer()
		{
			int count = ServerCount;
			// An out-of-range saved index falls back to the first server: index 5 with 3 servers
			// returns server 0. Null is returned only when both lists are empty.
			if (DefaultServerIndex >= 0 && DefaultServerIndex < count)
				return GetServer(DefaultServerIndex);
			else if (count > 0)
				return GetServer(0);
			else
				return null;
		}

		public static ServerInfo GetServer(int index)
		{
			// Indices below the official count map to official servers and the rest to custom
			// ones; with 2 official servers, index 3 is custom server 1.
			if (index < s_officialServers.Count)
				return s_officialServers[index];
			else
				return CustomServers[index - s_officialServers.Count];
		}

		public static int GetServerIndex(ServerInfo server)
		{
			if (server == null)
				throw new ArgumentNullException(nameof(server));

			// ServerInfo doesn't override equality, so IndexOf matches by reference, not by name
			// or address.
			int index = s_officialServers.IndexOf(server);
			if (index >= 0)
				return index;
			index = CustomServers.IndexOf(server);
			if (index >= 0)
				return index + s_officialServers.Count;
			return -1;
		}
	}
}
