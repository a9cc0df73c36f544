/*
 * Runs a UDP relay that lets clients exchange packets through the server using random 16-bit
 * routing IDs instead of addresses. A join request is checked in turn for format, open state, game
 * version, bans, password and capacity, and an accepted connection is recorded in two
 * dictionaries, one keyed by routing ID and one by connection ID. Direct messages are forwarded to
 * the one named client, broadcasts go to every other client that opted in, and a third channel
 * lets each client set its own flags. A background thread pumps the messenger under a lock on it
 * every millisecond and periodically reloads the banlist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Halfling.Network;
using Halfling.Platforms;
using Halfling.Random;
using Halfling.Serialization.Binary;
using Halfling.Timing;

namespace Garvetix.Server
{
	class VirtualLanServer : IDisposable
	{
		// These IDs must match with those of VirtualLanClient!
		public const byte DIRECT_STREAM_INDEX    = 1;
		public const byte BROADCAST_STREAM_INDEX = 2;
		public const byte FLAGS_STREAM_INDEX     = 3;

		[Flags]
		public enum ClientFlags : uint
		{
			/// <summary>
			/// The broadcast relay tests this bit; since Default is zero and ClientInfo starts with
			/// Flags unset, a new client gets no broadcasts until it sends a flags message.
			/// </summary>
			ReceiveBroadcasts = 1u << 0,

			Default = 0u,
		}

		/// <summary>
		/// One record per accepted connection; the same instance is stored in both lookup
		/// dictionaries.
		/// </summary>
		private class ClientInfo
		{
			public RemoteConnection Connection { get; }
			public ushort           ID         { get; }
			public MachineID        MachineID  { get; }

			public ClientFlags Flags { get; set; }

			public ClientInfo(RemoteConnection connection, ushort id, MachineID machineID)
			{
				if(connection == null) throw new ArgumentNullException(nameof(connection));

				Connection = connection;
				ID = id;
				MachineID = machineID;
			}
		}

		/// <summary>
		/// When false, requests that parse are denied with no reason data attached, while malformed
		/// requests still get VersionIncompatible.
		/// </summary>
		public bool AcceptingConnections { get; set; } = true;

		private const int INTERVAL_MS = 1;

		public static readonly Time MESSAGE_RESEND_DELAY = 0.25f;
		private static readonly Time BANLIST_RELOAD_INTERVAL = Time.FromMinutes(10);

		private NetworkMessenger _mes;

		private readonly BinarySerializer _serializer = new BinarySerializer(true);
		private readonly FastRand         _rand       = new FastRand();

		/// <summary>
		/// Both maps are added to together on accept and removed from together on close, so each
		/// routing ID and connection ID refer to the same client.
		/// </summary>
		private readonly Dictionary<ushort, ClientInfo> _clientsByID = new Dictionary<ushort, ClientInfo>();
		private readonly Dictionary<MessengerID, ClientInfo> _clientsByConnection = new Dictionary<MessengerID, ClientInfo>();

		private readonly IChannel _directChannel;
		private readonly IChannel _broadcastChannel;

		private Thread _thread;
		private bool   _shutdown;

		/// <summary>
		/// Starting at MinValue makes the first loop pass trigger a reload whenever a banlist
		/// source is configured.
		/// </summary>
		private Time _lastBanlistReload = Time.MinValue;

		private readonly HashSet<IPAddress>  _bannedIPs      = new HashSet<IPAddress>();
		private readonly HashSet<MachineID>  _bannedMachines = new HashSet<MachineID>();

		public VirtualLanServer()
		{
			ServerLog.Log("Starting server on UDP port " + ServerConfig.Port + "...");

			_mes = new NetworkMessenger(70435250, ServerConfig.Port);
			_mes.MessageResendDelay = MESSAGE_RESEND_DELAY;

			_mes.ConnectionRequested += OnConnectionRequested;
			_mes.RemoteConnections.ConnectionClosed += OnConnectionClosed;

			var channels = new ChannelStreamIndexSplitter(_mes.Multicaster);

			_directChannel = channels.OpenChannel(DIRECT_STREAM_INDEX);
			_directChannel.MessageReceived += OnDirectMessageReceived;

			_broadcastChannel = channels.OpenChannel(BROADCAST_STREAM_INDEX);
			_broadcastChannel.MessageReceived += OnBroadcastMessageReceived;

			var flagsChannel = channels.OpenChannel(FLAGS_STREAM_INDEX);
			flagsChannel.MessageReceived += OnFlagsMessageReceived;

			ServerLog.Log("Successful! CosmoServer is now running.");
			ServerLog.Log("Max players in server: " + ServerConfig.MaxPlayers);

			// The pump thread starts only after every handler and channel is wired up.
			_thread = new Thread(LobbyThread);
			_thread.Start();
		}

		public void Dispose()
		{
			ServerLog.Log("Shutting down CosmoServer and disconnecting all players...");

			// LobbyThread polls this flag, and Join returns only after that thread has finished
			// shutting down networking.
			_shutdown = true;
			_thread.Join();
			_thread = null;

			ServerLog.Log("Done!");
		}

		public void PrintStats()
		{
			lock(_mes)
			{
				Console.WriteLine($"{_mes.RemoteConnections.ConnectionCount} players connected.");
				Console.WriteLine($"{_mes.CurrentBytesReceivedPerSecond:n0} bytes/sec in (current)");
				Console.WriteLine($"{_mes.AverageBytesReceivedPerSecond:n0} bytes/sec in (average)");
				Console.WriteLine($"{_mes.CurrentBytesSentPerSecond:n0} bytes/sec out (current)");
				Console.WriteLine($"{_mes.AverageBytesSentPerSecond:n0} bytes/sec out (average)");
			}
		}

		public void PrintConnections()
		{
			lock(_mes)
			{
				Console.WriteLine($"{_mes.RemoteConnections.ConnectionCount} players connected.");
				foreach(var conn in _mes.RemoteConnections)
				{
					var routingID = _clientsByConnection[conn.TargetID].ID;
					Console.WriteLine($"{conn.TargetEndPoint} \"{routingID}\" ({conn.TargetID})");
				}
			}
		}
		
		public async void ReloadBanlistFile()
		{
			// The timestamp is set before the download starts, so the loop's interval check does
			// not start another reload while this one is pending.
			lock(_mes) _lastBanlistReload = _mes.ClockTime;
			try
			{
				ServerLog.Log("Loading banlist...");
				using(var client = new WebClient())
				{
					var lines = await client.DownloadStringTaskAsync(new Uri(ServerConfig.Banlist));
					lock(_bannedIPs)
					lock(_bannedMachines)
					{
						// Clearing happens after the download succeeds, so a failed download keeps
						// the previous bans; join checks take the same two locks and never see a
						// half-filled list.
						_bannedIPs.Clear();
						_bannedMachines.Clear();

						foreach(var line in lines.Split('\n'))
						{
							var trimmed = line.Trim();
							if(string.IsNullOrWhiteSpace(trimmed)) continue;

							IPAddress ip;
							MachineID machineID;

							// Each trimmed line is tried as an IP address first, then as a machine
							// ID; a line matching neither is logged and skipped.
							if(IPAddress.TryParse(trimmed, out ip))
							{
								_bannedIPs.Add(ip);
								continue;
							}
							if(MachineID.TryParse(trimmed, out machineID))
							{
								_bannedMachines.Add(machineID);
								continue;
							}

							ServerLog.Log("Couldn't parse ban: " + trimmed);
						}
					}
				}
				ServerLog.Log("Successfully loaded banlist.");
			}
			catch(Exception ex)
			{
				ServerLog.Log(ex.ToString());
				return;
			}

		}
		
		#region Connections

		private void OnConnectionRequested(object sender, ConnectionRequestedEventArgs e)
		{
			// Shortens the code for declining connections
			void _Deny(ServerJoinDenyReason reason)
			{
				// The deny payload holds only the serialized reason.
				using(var reasonData = MessageData.Alloc(0))
				{
					_serializer.Write(reasonData.GetWriter(), reason);
					e.Deny(reasonData);
				}
			}

			ServerJoinRequestMessage info;
			try
			{
				info = _serializer.Read<ServerJoinRequestMessage>(e.Message.Data.GetReader());
			}
			catch
			{
				_Deny(ServerJoinDenyReason.VersionIncompatible);
				return;
			}

			if(!AcceptingConnections)
			{
				e.Deny();
				return;
			}

			if(!ServerApp.CompatibleServerVersions.Contains(info.GameVersion))
			{
				_Deny(ServerJoinDenyReason.VersionIncompatible);
				return;
			}

			bool isBanned;
			lock(_bannedIPs)
			lock(_bannedMachines)
			{
				isBanned = _bannedIPs.Contains(e.Message.SenderIPEP.Address) || _bannedMachines.Contains(info.MachineID);
			}

			if(isBanned)
			{
				_Deny(ServerJoinDenyReason.Banned);
				return;
			}

			if(info.Password != ServerConfig.Password)
			{
				_Deny(ServerJoinDenyReason.IncorrectPassword);
				return;
			}

			// With MaxPlayers at 8 and 8 connections open, the ninth request is refused as full.
			if(_mes.RemoteConnections.ConnectionCount >= ServerConfig.MaxPlayers)
			{
				_Deny(ServerJoinDenyReason.ServerFull);
				return;
			}

			// The client is registered in both maps before Accept, so messages from the new
			// connection can find its record.
			var id = AllocRoutingID();
			var client = new ClientInfo(e.Connection, id, info.MachineID);

			_clientsByID.Add(id, client);
			_clientsByConnection.Add(e.Connection.TargetID, client);

			e.Accept();

			if(ServerLog.IsLogConnections) ServerLog.Log($"[Connected] {e.Connection.TargetEndPoint} / {client.MachineID} -> {id}");
		}

		private void OnConnectionClosed(object sender, ConnectionClosedEventArgs<RemoteConnection> e)
		{
			var client = _clientsByConnection[e.Connection.TargetID];
			_clientsByID.Remove(client.ID);
			_clientsByConnection.Remove(e.Connection.TargetID);

			ServerMetrics.OnClientDisconnected(client.MachineID);

			if(ServerLog.IsLogConnections) ServerLog.Log($"[Disconnected] {e.Connection.TargetEndPoint} / {client.MachineID} -> {client.ID}");
		}

		/// <summary>
		/// Draws random 16-bit IDs and retries on a collision with an ID already in use.
		/// </summary>
		private ushort AllocRoutingID()
		{
			ushort id;
			do
			{
				id = _rand.UInt16();
			}
			while(_clientsByID.ContainsKey(id));

			return id;
		}

		#endregion
		#region Messages

		private void OnDirectMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			// The first two bytes name the destination routing ID; a message for an unknown ID is
			// dropped without reply.
			var dstID = e.Message.Data.GetReader().ReadUInt16();

			if(!_clientsByID.TryGetValue(dstID, out var client))
				return;

			using(var resultData = MessageData.Alloc())
			{
				var writer = resultData.GetWriter();

				// The forwarded message is the sender's routing ID followed by the unread rest of
				// the payload; a 10-byte incoming message gives length 8 and a 10-byte outgoing
				// one.
				var srcID = _clientsByConnection[e.Message.SenderID.Value].ID;
				writer.Write(srcID);

				var stream = e.Message.Data.GetStream();
				int length = (int)(stream.Length - stream.Position);
				writer.Write(stream.GetBuffer(), (int)stream.Position, length);

				_directChannel.SendMessageTo(resultData, client.Connection);

				if(ServerLog.IsLogPackets) ServerLog.Log($"[Packet] {srcID} => {dstID} ({length} bytes)");
			}
		}

		private void OnBroadcastMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			using(var resultData = MessageData.Alloc())
			{
				var writer = resultData.GetWriter();

				var srcID = _clientsByConnection[e.Message.SenderID.Value].ID;
				writer.Write(srcID);

				var stream = e.Message.Data.GetStream();
				int length = (int)(stream.Length - stream.Position);
				writer.Write(stream.GetBuffer(), (int)stream.Position, length);

				// Sent unreliably to every connection except the sender whose client has
				// ReceiveBroadcasts set.
				_broadcastChannel.SendMessage(resultData, TransmitMode.Unreliable, 0, id => id != e.Message.SenderID && (_clientsByConnection[id].Flags & ClientFlags.ReceiveBroadcasts) != 0);

				if(ServerLog.IsLogPackets) ServerLog.Log($"[Packet] {srcID} => BROADCAST ({length} bytes)");
			}
		}

		private void OnFlagsMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			var reader = e.Message.Data.GetReader();

			// The received value replaces all flags at once rather than adding to them.
			_clientsByConnection[e.Message.SenderID.Value].Flags = (ClientFlags)reader.ReadUInt32();
		}

		#endregion

		private void LobbyThread()
		{
			while(!_shutdown)
			{
				lock(_mes)
				{
					// Networking is pumped only while holding the messenger lock, which PrintStats
					// and PrintConnections also take.
					_mes.SendReceiveMessages();

					//Reload the banlist here, where we can assume we're inside a lock on the messenger
					if(ServerConfig.Banlist != null && _mes.ClockTime > _lastBanlistReload + BANLIST_RELOAD_INTERVAL)
						ReloadBanlistFile();
				}

				Thread.Sleep(INTERVAL_MS);
			}

			// After the loop ends, the messenger keeps being pumped until it leaves the
			// ShuttingDown state, and is then released.
			lock(_mes)
			{
				_mes.ShutdownNetworking();

				while(_mes.State == NetworkMessengerState.ShuttingDown)
					_mes.SendReceiveMessages();

				_mes = null;
			}			
		}
	}
}
