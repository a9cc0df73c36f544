/*
 * Runs a UDP lobby server that accepts or denies joins by version, banlist, password and capacity,
 * and gives each accepted connection a random routing ID. Clients publish opaque game and player
 * blobs and chat messages through RPCs, and the server pushes these to connections subscribed to
 * that kind of data. A separate channel forwards VLAN packets between clients, addressed by
 * routing ID. A background thread pumps the messenger in a loop with a 1 ms sleep, holding a lock
 * on it, and reloads the banlist periodically. Dispose stops that thread, which then shuts
 * networking down.
 */
using Halfling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Halfling.Collections;
using Halfling.IO;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Platforms;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Timing;
using System.Threading;

using static System.Linq.Enumerable;

namespace Garvetix.Server
{
	public class CosmoServer : IDisposable
	{
		/// <summary>
		/// Stream index 0 carries RPC traffic and index 1 carries the VLAN relay; both channels are
		/// opened from the same splitter in the constructor.
		/// </summary>
		public const byte RPC_STREAM_INDEX = 0;
		public const byte VLAN_STREAM_INDEX = 1;
		const int INTERVAL_MS = 1;
		static readonly Time BANLIST_RELOAD_INTERVAL = Time.FromMinutes(10.0);

		NetworkMessenger _mes;
		readonly BinarySerializer _serializer = new BinarySerializer(true);

		readonly IChannel _vlanChannel;

		readonly FastRand _rand = new FastRand();

		/// <summary>
		/// Both maps hold the same ClientInfo objects: entries are added together when a join is
		/// accepted and removed together when the connection closes. The RPC handlers index
		/// _clientsByConnection by sender without checking.
		/// </summary>
		readonly Dictionary<uint, ClientInfo> _clientsByID = new Dictionary<uint, ClientInfo>();
		readonly Dictionary<MessengerID, ClientInfo> _clientsByConnection = new Dictionary<MessengerID, ClientInfo>();

		/// <summary>
		/// Connections that asked for each kind of update through SetSubscriptionsRpc; all three
		/// are cleared for a connection when it closes.
		/// </summary>
		readonly HashSet<MessengerID> _gameSubscribers = new HashSet<MessengerID>();
		readonly HashSet<MessengerID> _playerSubscribers = new HashSet<MessengerID>();
		readonly HashSet<MessengerID> _chatSubscribers = new HashSet<MessengerID>();

		/// <summary>
		/// At most one blob of each kind per client, keyed by routing ID; setting a blob again
		/// replaces the earlier one.
		/// </summary>
		readonly Dictionary<uint, GameBlob> _gameBlobs = new Dictionary<uint, GameBlob>();
		readonly Dictionary<uint, byte[]> _playerBlobs = new Dictionary<uint, byte[]>();

		Time _lastBanlistReload = Time.MinValue;
		readonly HashSet<IPAddress> _bannedIPs = new HashSet<IPAddress>();
		readonly HashSet<MachineID> _bannedMachines = new HashSet<MachineID>();

		Thread _thread;
		bool _shutdown;

		public bool AcceptingConnections { get; set; } = true;

		public CosmoServer()
		{
			ServerLog.Log("Starting server on UDP port " + ServerConfig.Port + "...");
			_mes = new NetworkMessenger(ServerApp.AppID, ServerConfig.Port);
			_mes.ConnectionRequested += OnConnectionRequested;
			_mes.RemoteConnections.ConnectionClosed += OnConnectionClosed;

			var channelSplitter = new ChannelStreamIndexSplitter(_mes.Multicaster, RPC_STREAM_INDEX);
			_vlanChannel = channelSplitter.OpenChannel(VLAN_STREAM_INDEX);
			_vlanChannel.MessageReceived += OnVLanMessageReceived;
			var rpcChannel = channelSplitter.OpenChannel(RPC_STREAM_INDEX);
			var rpcReflector = new RpcReflector(_mes, rpcChannel, _serializer, true);
			// Binds this instance's [Rpc] methods and [RpcInvoker] fields; the invoker fields are
			// assigned nowhere else in this class.
			rpcReflector.RegisterRpcsFor(this);

			ServerLog.Log("Successful! CosmoServer is now running.");
			ServerLog.Log("Max players in server: " + ServerConfig.MaxPlayers);

			_thread = new Thread(LobbyThread);
			_thread.Start();
		}

		public void Dispose()
		{
			ServerLog.Log("Shutting down CosmoServer and disconnecting all players...");
			// The lobby thread sees this flag, leaves its loop and shuts networking down; Join
			// waits until that has finished.
			_shutdown = true;
			_thread.Join();
			_thread = null;
			ServerLog.Log("Done!");
		}

		public void PrintStats()
		{
			// Holding the messenger lock keeps these reads from overlapping a pump in LobbyThread,
			// which takes the same lock.
			lock (_mes)
			{
				Console.WriteLine($"{_mes.RemoteConnections.ConnectionCount} players connected (max {ServerConfig.MaxPlayers})");
				Console.WriteLine($"Games running: {_gameBlobs.Count}");
				Console.WriteLine($"{_mes.CurrentBytesReceivedPerSecond:n0} bytes/sec in (current)");
				Console.WriteLine($"{_mes.AverageBytesReceivedPerSecond:n0} bytes/sec in (average)");
				Console.WriteLine($"{_mes.CurrentBytesSentPerSecond:n0} bytes/sec out (current)");
				Console.WriteLine($"{_mes.AverageBytesSentPerSecond:n0} bytes/sec out (average)");
			}
		}

		public void PrintConnections()
		{
			lock (_mes)
			{
				Console.WriteLine($"{_mes.RemoteConnections.ConnectionCount} players connected (max {ServerConfig.MaxPlayers})");
				foreach (var remoteConnection in _mes.RemoteConnections)
				{
					var clientID = _clientsByConnection[remoteConnection.TargetID].ID;
					Console.WriteLine($"{remoteConnection.TargetEndPoint} \"{clientID}\" ({remoteConnection.TargetID})");
				}
			}
		}

		/// <summary>
		/// When LobbyThread calls this, it already holds the lock on _mes, so the lock here is
		/// re-entered on the same thread before the first await. The time is stamped before the
		/// download starts, so later loop passes don't begin another download while this one is
		/// still pending.
		/// </summary>
		public async void ReloadBanlistFile()
		{
			lock (_mes)
				_lastBanlistReload = _mes.ClockTime;

			try
			{
				ServerLog.Log("Loading banlist...");
				string banlistString = await Halfling.Util.DownloadStringAsync(ServerConfig.Banlist);
				// Each line is tried first as an IP address and then as a MachineID. Blank lines
				// are skipped, and anything else is logged.
				string[] ipStrings = banlistString.Split('\n');
				MachineID machineID = default;
				// The sets are cleared only after the download has succeeded, so a failed download
				// leaves the previous bans in place. Both locks are taken in the same order as in
				// OnConnectionRequested, so a join check never sees a half-rebuilt list.
				lock (_bannedIPs)
				lock (_bannedMachines)
				{
					_bannedIPs.Clear();
					_bannedMachines.Clear();
					foreach (var ipString in ipStrings)
					{
						var maybeIP = ipString.Trim();
						if (string.IsNullOrWhiteSpace(maybeIP))
							continue;
						if (IPAddress.TryParse(maybeIP, out var ip))
							_bannedIPs.Add(ip);
						else if (MachineID.TryParse(maybeIP, out machineID))
							_bannedMachines.Add(machineID);
						else
							ServerLog.Log("Couldn't parse ban: " + maybeIP);
					}
				}
				ServerLog.Log("Successfully loaded banlist.");
			}
			catch (Exception e)
			{
				ServerLog.Log(e.ToString());
			}
		}

		// Handles connection requests

		void OnConnectionRequested(object sender, ConnectionRequestedEventArgs e)
		{
			void _Deny(ServerJoinDenyReason reason)
			{
				using (var messageData = MessageData.Alloc(0))
				{
					_serializer.Write(messageData.GetWriter(includeNullFlag: true), reason);
					e.Deny(messageData);
				}
			}

			ServerJoinRequestMessage requestMessage;
			// A request that cannot be deserialized is denied as an incompatible version.
			try { requestMessage = _serializer.Read<ServerJoinRequestMessage>(e.Message.Data.GetReader(true)); }
			catch { _Deny(ServerJoinDenyReason.VersionIncompatible); return; }

			if (!AcceptingConnections)
			{
				e.Deny();
				return;
			}
			// The checks run in a fixed order: version, then bans by sender IP or MachineID, then
			// password, then capacity. The first check that fails decides the reason sent back.
			if (!ServerApp.CompatibleServerVersions.Contains(requestMessage.GameVersion))
			{
				_Deny(ServerJoinDenyReason.VersionIncompatible);
				return;
			}
			bool banned;
			lock (_bannedIPs)
			lock (_bannedMachines)
				banned = _bannedIPs.Contains(e.Message.SenderIPEP.Address) || _bannedMachines.Contains(requestMessage.MachineID);
			if (banned)
			{
				_Deny(ServerJoinDenyReason.Banned);
				return;
			}
			if (requestMessage.Password != ServerConfig.Password)
			{
				_Deny(ServerJoinDenyReason.IncorrectPassword);
				return;
			}
			// With MaxPlayers 8 and ConnectionCount already 8, the request is denied as full.
			if (_mes.RemoteConnections.ConnectionCount >= ServerConfig.MaxPlayers)
			{
				_Deny(ServerJoinDenyReason.ServerFull);
				return;
			}

			// Both lookup maps are filled before Accept, so the client can be found by routing ID
			// and by connection once it is accepted.
			var id = AllocRoutingID();
			var clientInfo = new ClientInfo(e.Connection, id, requestMessage.MachineID);
			_clientsByID.Add(id, clientInfo);
			_clientsByConnection.Add(e.Connection.TargetID, clientInfo);
			e.Accept();

			if (ServerLog.IsLogVerbose)
			{
				ServerLog.Log($"[Connected] {e.Connection.TargetEndPoint} / {clientInfo.MachineID} -> {id}");
			}
		}

		void OnConnectionClosed(object sender, ConnectionClosedEventArgs<RemoteConnection> e)
		{
			var clientInfo = _clientsByConnection[e.Connection.TargetID];
			_gameSubscribers.Remove(e.Connection.TargetID);
			_playerSubscribers.Remove(e.Connection.TargetID);
			_chatSubscribers.Remove(e.Connection.TargetID);
			// Blobs are cleared through the RPC handlers, using an RpcInfo that names the
			// departing connection, so subscribers receive the same removal notices as for an
			// explicit clear. This must happen before the map removals below, because those
			// handlers look up the sender in _clientsByConnection.
			if (_gameBlobs.ContainsKey(clientInfo.ID))
				ClearGameBlobRpc(new RpcInfo(clientInfo.Connection.TargetID, TransmitMode.Reliable));
			if (_playerBlobs.ContainsKey(clientInfo.ID))
				ClearPlayerBlobRpc(new RpcInfo(clientInfo.Connection.TargetID, TransmitMode.Reliable));
			_clientsByID.Remove(clientInfo.ID);
			_clientsByConnection.Remove(e.Connection.TargetID);

			if (ServerLog.IsLogVerbose)
			{
				ServerLog.Log($"[Disconnected] {e.Connection.TargetEndPoint} / {clientInfo.MachineID} -> {clientInfo.ID}");
			}
		}

		/// <summary>
		/// Draws random 32-bit IDs until it finds one that no connected client holds, so IDs of
		/// disconnected clients can come up again.
		/// </summary>
		uint AllocRoutingID()
		{
			uint id;

			do
			{
				id = _rand.UInt32();
			}
			while (_clientsByID.ContainsKey(id));

			return id;
		}

		/// <summary>
		/// Each packet starts with the destination's routing ID, and packets for unknown IDs are
		/// dropped. The forwarded copy replaces that header with the sender's routing ID and copies
		/// the remaining bytes unchanged. For example, a packet from client 42 holding [7][payload]
		/// reaches client 7 as [42][payload].
		/// </summary>
		void OnVLanMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			var inReader = e.Message.Data.GetReader(includeNullFlag: true);
			var dstClientID = inReader.ReadUInt32();

			if (!_clientsByID.TryGetValue(dstClientID, out var dstClientInfo))
				return;

			using (var messageData = MessageData.Alloc(0))
			{
				var outWriter = messageData.GetWriter(includeNullFlag: true);
				var srcClientInfo = _clientsByConnection[e.Message.SenderID.Value];

				outWriter.Write(srcClientInfo.ID);
				var inStream = e.Message.Data.GetStream();
				// The payload is taken from the stream's current Position, after the header read
				// above, up to its Length.
				var length = (int)(inStream.Length - inStream.Position);
				outWriter.Write(inStream.GetBuffer(), (int)inStream.Position, length);

				_vlanChannel.SendMessageTo(messageData, dstClientInfo.Connection, TransmitMode.Volatile);
			}
		}

		// Thread runs main loop every INTERVAL_MS

		void LobbyThread()
		{
			while (!_shutdown)
			{
				lock (_mes)
				{
					_mes.SendReceiveMessages();
					if (ServerConfig.Banlist != null && _mes.ClockTime > _lastBanlistReload + BANLIST_RELOAD_INTERVAL)
						ReloadBanlistFile();
				}

				Thread.Sleep(INTERVAL_MS);
			}

			lock (_mes)
			{
				// The messenger keeps being pumped while it reports ShuttingDown, so the shutdown
				// exchange is processed on this thread before the task is waited on.
				var shutdownTask = _mes.ShutdownNetworking(withMessage: false);

				while (_mes.State == NetworkMessengerState.ShuttingDown)
					_mes.SendReceiveMessages();

				shutdownTask.Wait();
				_mes = null;
			}
		}

		// General utility

		static IPEndPoint[] GetP2PEndPoints(ClientInfo ci, GameBlob gb)
		{
			// Subscribers receive the host's endpoint only when its game allows P2P; otherwise
			// they get an empty array.
			if (gb.AllowP2P)
				return new[] { ci.Connection.TargetEndPoint };
			else
				return new IPEndPoint[] { };
		}

		// RPCs

		[Rpc]
		private void SetSubscriptionsRpc(LobbySubscriptions subscriptions, RpcInfo rpcInfo)
		{
			// Each flag turns its subscription on or off independently. Turning games or players
			// on also sends this connection every blob currently stored, one targeted call each.
			// Repeating the call with a flag still set sends the whole list again.
			if ((subscriptions & LobbySubscriptions.Games) != 0)
			{
				_gameSubscribers.Add(rpcInfo.SenderID);
				foreach (var (id,gb) in _gameBlobs)
				{
					var ci = _clientsByID[id];
					_addGameBlobRpc.Invoke(id, gb.Blob, GetP2PEndPoints(ci, gb), rpcInfo.SenderID.Single());
				}
			}
			else
			{
				_gameSubscribers.Remove(rpcInfo.SenderID);
			}

			if ((subscriptions & LobbySubscriptions.Players) != 0)
			{
				_playerSubscribers.Add(rpcInfo.SenderID);
				foreach (var (id, blob) in _playerBlobs)
					_addPlayerBlobRpc.Invoke(id, blob, rpcInfo.SenderID.Single());
			}
			else
			{
				_playerSubscribers.Remove(rpcInfo.SenderID);
			}

			if ((subscriptions & LobbySubscriptions.Chat) != 0)
				_chatSubscribers.Add(rpcInfo.SenderID);
			else
				_chatSubscribers.Remove(rpcInfo.SenderID);

			if (ServerLog.IsLogVerbose)
			{
				ServerLog.Log($"[Subscriptions] {_clientsByConnection[rpcInfo.SenderID].ID}: {subscriptions}");
			}
		}

		[RpcInvoker(nameof(ReceiveChatRpc))]
		RpcActionInvoker<string, MachineID, string> _receiveChatRpc;

		[Rpc]
		private void SendChatRpc(string playerName, MachineID machineID, string text, RpcInfo rpcInfo)
		{
			// The message is relayed to every chat subscriber except the sender. The machineID
			// argument is not forwarded; receivers get the MachineID recorded when the sender
			// joined.
			var srcClientInfo = _clientsByConnection[rpcInfo.SenderID];
			foreach (var cs in _chatSubscribers)
			{
				if (cs == rpcInfo.SenderID)
					continue;
				_receiveChatRpc.Invoke(playerName, srcClientInfo.MachineID, text, cs.Single());
			}

			if (ServerLog.IsLogChat)
			{
				ServerLog.Log($"[Chat] {srcClientInfo.ID} {playerName}: {text}");
			}
		}

		/// <summary>
		/// Empty on the server; it exists as the method named by _receiveChatRpc, which invokes it
		/// on a target connection.
		/// </summary>
		[Rpc]
		private void ReceiveChatRpc(string playerName, MachineID machineID, string text)
		{
		}

		/// <summary>
		/// An opaque blob a client publishes about its game, together with whether subscribers may
		/// receive the host's endpoint.
		/// </summary>
		class GameBlob
		{
			public readonly byte[] Blob;
			public readonly bool AllowP2P;
			public GameBlob(byte[] blob, bool allowP2P)
			{
				Blob = blob;
				AllowP2P = allowP2P;
			}
		}

		[Rpc]
		private void SetGameBlobRpc(byte[] blob, bool allowP2P, RpcInfo rpcInfo)
		{
			var ci = _clientsByConnection[rpcInfo.SenderID];
			var gb = new GameBlob(blob, allowP2P);
			// Replaces any earlier blob from this client, then sends the new one to every game
			// subscriber, including the sender if it is subscribed.
			_gameBlobs[ci.ID] = gb;
			foreach (var gs in _gameSubscribers)
				_addGameBlobRpc.Invoke(ci.ID, blob, GetP2PEndPoints(ci, gb), gs.Single());

			if (ServerLog.IsLogVerbose)
			{
				ServerLog.Log($"[GameBlobSet] {ci.ID}: {blob.Length} bytes");
			}
		}

		[Rpc]
		private void ClearGameBlobRpc(RpcInfo rpcInfo)
		{
			var ci = _clientsByConnection[rpcInfo.SenderID];
			// Subscribers are notified only when a blob was actually removed, so a second clear
			// sends nothing.
			if (_gameBlobs.Remove(ci.ID))
			{
				foreach (var gs in _gameSubscribers)
					_removeGameBlobRpc.Invoke(ci.ID, gs.Single());

				if (ServerLog.IsLogVerbose)
				{
					ServerLog.Log($"[GameBlobClear] {ci.ID}");
				}
			}
		}

		[RpcInvoker(nameof(AddGameBlobRpc))]
		RpcActionInvoker<uint, byte[], IPEndPoint[]> _addGameBlobRpc;
		[RpcInvoker(nameof(RemoveGameBlobRpc))]
		RpcActionInvoker<uint> _removeGameBlobRpc;

		/// <summary>
		/// This method, RemoveGameBlobRpc and the player and port counterparts below are empty for
		/// the same reason as ReceiveChatRpc: they are targets of the invoker fields declared next
		/// to them.
		/// </summary>
		[Rpc]
		private void AddGameBlobRpc(uint id, byte[] blob, IPEndPoint[] p2pEndPoints)
		{
		}

		[Rpc]
		private void RemoveGameBlobRpc(uint id)
		{
		}

		[Rpc]
		private void SetPlayerBlobRpc(byte[] blob, RpcInfo rpcInfo)
		{
			var ci = _clientsByConnection[rpcInfo.SenderID];
			// Follows the same replace-and-broadcast pattern as SetGameBlobRpc, but without
			// endpoints.
			_playerBlobs[ci.ID] = blob;
			foreach (var ps in _playerSubscribers)
				_addPlayerBlobRpc.Invoke(ci.ID, blob, ps.Single());

			if (ServerLog.IsLogVerbose)
			{
				ServerLog.Log($"[PlayerBlobSet] {ci.ID}: {blob.Length} bytes");
			}
		}

		[Rpc]
		private void ClearPlayerBlobRpc(RpcInfo rpcInfo)
		{
			var ci = _clientsByConnection[rpcInfo.SenderID];
			if (_playerBlobs.Remove(ci.ID))
			{
				foreach (var ps in _playerSubscribers)
					_removePlayerBlobRpc.Invoke(ci.ID, ps.Single());

				if (ServerLog.IsLogVerbose)
				{
					ServerLog.Log($"[PlayerBlobClear] {ci.ID}");
				}
			}
		}

		[RpcInvoker(nameof(AddPlayerBlobRpc))]
		RpcActionInvoker<uint, byte[]> _addPlayerBlobRpc;
		[RpcInvoker(nameof(RemovePlayerBlobRpc))]
		RpcActionInvoker<uint> _removePlayerBlobRpc;

		[Rpc]
		private void AddPlayerBlobRpc(uint id, byte[] blob)
		{
		}

		[Rpc]
		private void RemovePlayerBlobRpc(uint id)
		{
		}

		[Rpc]
		private void RequestOpenPortRpc(uint id, RpcInfo rpcInfo)
		{
			// Sends the requesting client's endpoint, through _openPortRpc, to the client whose
			// routing ID is id. An unknown id is ignored.
			var srcClientInfo = _clientsByConnection[rpcInfo.SenderID];
			if (_clientsByID.TryGetValue(id, out var dstClientInfo))
			{
				_openPortRpc.Invoke(srcClientInfo.Connection.TargetEndPoint, dstClientInfo.Connection.TargetID.Single());
				if (ServerLog.IsLogVerbose)
				{
					ServerLog.Log($"[OpenPort] {srcClientInfo.ID} <-- {id}");
				}
			}
		}

		[RpcInvoker(nameof(OpenPortRpc))]
		RpcActionInvoker<IPEndPoint> _openPortRpc;

		[Rpc]
		private void OpenPortRpc(IPEndPoint endPoint)
		{
		}

		/// <summary>
		/// Ties an accepted connection to its random routing ID and to the MachineID from its join
		/// request.
		/// </summary>
		class ClientInfo
		{
			public RemoteConnection Connection { get; }
			public uint ID { get; }
			public MachineID MachineID { get; }

			public ClientInfo(RemoteConnection connection, uint id, MachineID machineID)
			{
				if (connection == null)
					throw new ArgumentNullException(nameof(connection));

				Connection = connection;
				ID = id;
				MachineID = machineID;
			}
		}
	}
}
