/*
 * Mirrors a lobby server's game list, player list and chat on the client over a single RPC channel
 * of one RemoteConnection. The constructor binds this object's [Rpc] methods and [RpcInvoker]
 * fields to channel 0. Outgoing calls go through the invoker fields, and server-sent RPCs update
 * the ID dictionaries and the bound data sources. Removals are deferred: remove RPCs only mark an
 * ID, Update applies the marks, and a later add for the same ID cancels its mark. Enable must run
 * before Update, SendChat or any Set method, and DisableAndClear reverses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Halfling;
using Halfling.Collections;
using Halfling.Gui.Components.DataBinding;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Platforms;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Garvetix.Server;

namespace Garvetix.Multiplayer
{
    /// <summary>
    /// Serves as both the lobby and the chat provider; Chat returns this same instance.
    /// </summary>
    internal class ServerLobbyProvider : ILobbyProvider, IChatProvider
    {
        private readonly RemoteConnection _serverConnection;

        /// <summary>
        /// Gates every incoming server RPC. It stays None until SetSubscriptions runs while
        /// connected.
        /// </summary>
        private LobbySubscriptions _subscriptions;

        /// <summary>
        /// Kept in step with _gamesByID: each ID maps to the exact instance held in the list, so a
        /// replacement can find that instance's index.
        /// </summary>
        private readonly ListDataSource<LobbyGameInfo> _games = new ListDataSource<LobbyGameInfo>(true);
        private readonly Dictionary<uint, LobbyGameInfo> _gamesByID = new Dictionary<uint, LobbyGameInfo>();
        /// <summary>
        /// IDs marked by RemoveGameBlobRpc and applied in Update; AddGameBlobRpc unmarks an ID that
        /// arrives again.
        /// </summary>
        private readonly HashSet<uint> _gamesToRemove = new HashSet<uint>();
        private readonly ListDataSource<LobbyPlayerInfo> _players = new ListDataSource<LobbyPlayerInfo>(true);
        private readonly Dictionary<uint, LobbyPlayerInfo> _playersByID = new Dictionary<uint, LobbyPlayerInfo>();
        private readonly HashSet<uint> _playersToRemove = new HashSet<uint>();

        public event EventHandler<EventArgs> Disconnected;
        /// <summary>
        /// Backs the explicit ChatReceived event as a field so DisableAndClear can drop all
        /// handlers by setting it to null.
        /// </summary>
        private Action<ChatMessage> e_chatReceived;
        event Action<ChatMessage> IChatProvider.ChatReceived { add { this.e_chatReceived += value; } remove { this.e_chatReceived -= value; } }

        public bool IsConnected => this._serverConnection.IsOpen;
        public bool IsEnabled { get; private set; }

        public IDataSource<LobbyGameInfo> Games => this._games;
        public IDataSource<LobbyPlayerInfo> Players => this._players;

        public IChatProvider Chat => this;
        /// <summary>
        /// Follows IsEnabled, not IsConnected, so SendChat may still drop a message silently while
        /// disconnected.
        /// </summary>
        bool IChatProvider.CanSendChat => this.IsEnabled;

        public ServerLobbyProvider(RemoteConnection serverConnection)
        {
            if (serverConnection == null) { throw new ArgumentNullException(nameof(serverConnection)); }
            this._serverConnection = serverConnection;

            // All lobby RPCs in both directions share channel 0 of this connection.
            var splitter = new ChannelStreamIndexSplitter(this._serverConnection);
            splitter.ThrowIfChannelNotOpen = false;
            var channel = splitter.OpenChannel(0);
            var rpcReflector = new RpcReflector(GameApp.Messenger, channel, App.BinarySerializer, false);
            // Each [RpcInvoker] field names its [Rpc] method by string, so renaming a method
            // without its string breaks the pairing.
            rpcReflector.RegisterRpcsFor(this);

            // A closed connection only raises Disconnected; the lists are kept until
            // DisableAndClear.
            this._serverConnection.Closed += this.OnServerDisconnected;
        }

        /// <summary>
        /// IsEnabled is set before the three Set calls because each of them throws when not
        /// enabled. If the connection is already closed, they return without sending.
        /// </summary>
        public void Enable(LobbySubscriptions subscriptions = LobbySubscriptions.None, LobbyPlayerInfo localPlayerInfo = null, LobbyGameInfo localGameInfo = null)
        {
            if (this.IsEnabled) { throw new InvalidOperationException("Already enabled."); }
            this.IsEnabled = true;

            this.SetSubscriptions(subscriptions);
            this.SetLocalLobbyPlayerInfo(localPlayerInfo);
            this.SetLocalLobbyGameInfo(localGameInfo);
        }
        /// <summary>
        /// Subscriptions and blobs are reset while IsEnabled is still true, because those calls
        /// throw once it is false. Only after that are the local lists emptied.
        /// </summary>
        public void DisableAndClear(bool clearEventSubscribers)
        {
            if (!this.IsEnabled) { throw new InvalidOperationException("Not enabled."); }

            if (clearEventSubscribers)
            {
                this.Disconnected = null;
                this.e_chatReceived = null;
                this._games.ClearSubscribers();
                this._players.ClearSubscribers();
            }

            this.SetSubscriptions(LobbySubscriptions.None);
            this.SetLocalLobbyGameInfo(null); // This will just close the game if we're still in-game.
            this.SetLocalLobbyPlayerInfo(null);

            this.IsEnabled = false;

            this._games.Clear();
            this._gamesByID.Clear();
            this._players.Clear();
            this._playersByID.Clear();
        }
        /// <summary>
        /// IDs that are no longer in the dictionary are skipped. For example, RemoveGameBlobRpc(5)
        /// followed by AddGameBlobRpc(5) before Update leaves game 5 listed.
        /// </summary>
        public void Update()
        {
            if (!this.IsEnabled) { throw new InvalidOperationException("Not enabled."); }

            foreach (var id in this._gamesToRemove)
            {
                if (this._gamesByID.TryGetValue(id, out var gameInfo))
                {
                    this._gamesByID.Remove(id);
                    this._games.Remove(gameInfo);
                }
            }
            this._gamesToRemove.Clear();
            foreach (var id in this._playersToRemove)
            {
                if (this._playersByID.TryGetValue(id, out var playerInfo))
                {
                    this._playersByID.Remove(id);
                    this._players.Remove(playerInfo);
                }
            }
            this._playersToRemove.Clear();
        }

        public void SetSubscriptions(LobbySubscriptions subscriptions)
        {
            if (!this.IsEnabled) { throw new InvalidOperationException("Not enabled."); }
            // While disconnected, the new value is not stored, so _subscriptions keeps its old
            // value.
            if (!this.IsConnected) { return; }

            this._subscriptions = subscriptions;
            if (this._serverConnection.IsOpen)
            {
                this._setSubscriptionsRpc.Invoke(subscriptions);
            }

            // Clear games/players if that type of subscription is unavailable.
            if (!this._subscriptions.HasFlag(LobbySubscriptions.Games))
            {
                this._games.Clear();
                this._gamesByID.Clear();
            }
            if (!this._subscriptions.HasFlag(LobbySubscriptions.Players))
            {
                this._players.Clear();
                this._playersByID.Clear();
            }
        }

        /// <summary>
        /// Serializes the info with App.BinarySerializer and sends the bytes together with the
        /// local P2P setting. A null value clears the game on the server instead.
        /// </summary>
        public void SetLocalLobbyGameInfo(LobbyGameInfo gameInfo)
        {
            if (!this.IsEnabled) { throw new InvalidOperationException("Not enabled."); }
            if (!this._serverConnection.IsOpen) { return; }

            if (gameInfo != null)
            {
                using (var stream = TempMemoryStream.Alloc())
                {
                    App.BinarySerializer.Write(stream.Writer, gameInfo);
                    // The bytes are copied out with ToArray before the pooled stream is disposed
                    // at the end of the using block.
                    this._setGameBlobRpc.Invoke(stream.ToArray(), Settings.AllowP2PConnections);
                }
            }
            else
            {
                this._clearGameBlobRpc.Invoke();
            }
        }
        /// <summary>
        /// Works like SetLocalLobbyGameInfo but sends no P2P flag.
        /// </summary>
        public void SetLocalLobbyPlayerInfo(LobbyPlayerInfo playerInfo)
        {
            if (!this.IsEnabled) { throw new InvalidOperationException("Not enabled."); }
            if (!this.IsConnected) { return; }

            if (playerInfo != null)
            {
                using (var stream = TempMemoryStream.Alloc())
                {
                    App.BinarySerializer.Write(stream.Writer, playerInfo);
                    this._setPlayerBlobRpc.Invoke(stream.ToArray());
                }
            }
            else
            {
                this._clearPlayerBlobRpc.Invoke();
            }
        }

        /// <summary>
        /// Only the address is sent, encoded as a uint ID by VirtualLanSocket.IPToID; the port of
        /// mainEndPoint is not used. Unlike the Set methods, this does not require Enable.
        /// </summary>
        public void RequestOpenPort(IPEndPoint mainEndPoint)
        {
            if (mainEndPoint == null) { throw new ArgumentNullException(nameof(mainEndPoint)); }
            if (!this.IsConnected) { return; }

            this._requestOpenPortRpc.Invoke(VirtualLanSocket.IPToID(mainEndPoint.Address));
        }

        void IChatProvider.SendChat(ChatMessage msg)
        {
            if (!this.IsEnabled) { throw new InvalidOperationException("Not enabled."); }
            if (!this.IsConnected) { return; }

            this._sendChatRpc.Invoke(msg.PlayerName, msg.MachineID, msg.Text);
        }

        #region Message Handlers

        private void OnServerDisconnected(object sender, ConnectionClosedEventArgs<Connection> e)
        {
            this.Disconnected?.Invoke(this, EventArgs.Empty);
        }

        [RpcInvoker("SetSubscriptionsRpc")]
        private RpcActionInvoker<LobbySubscriptions> _setSubscriptionsRpc;
        [Rpc]
        private void SetSubscriptionsRpc(LobbySubscriptions subscriptions)
        {
            // We send this to the server.
        }

        [RpcInvoker("SendChatRpc")]
        private RpcActionInvoker<string, MachineID, string> _sendChatRpc;
        [Rpc]
        private void SendChatRpc(string playerName, MachineID machineID, string text)
        {
            // We send this to the server.
        }

        /// <summary>
        /// Incoming chat is dropped unless Chat is subscribed; the fourth ChatMessage argument is
        /// always null here.
        /// </summary>
        [Rpc]
        private void ReceiveChatRpc(string playerName, MachineID machineID, string text)
        {
            // The server sends this to us.

            if (!this._subscriptions.HasFlag(LobbySubscriptions.Chat)) { return; }
            this.e_chatReceived?.Invoke(new ChatMessage(playerName, machineID, text, null));
        }

        [RpcInvoker("SetGameBlobRpc")]
        private RpcActionInvoker<byte[], bool> _setGameBlobRpc;
        [Rpc]
        private void SetGameBlobRpc(byte[] blob, bool allowP2P)
        {
            // We send this to the lobby server.
        }

        [RpcInvoker("ClearGameBlobRpc")]
        private RpcActionInvoker _clearGameBlobRpc;
        [Rpc]
        private void ClearGameBlobRpc()
        {
            // We send this to the lobby server.
        }

        [RpcInvoker("SetPlayerBlobRpc")]
        private RpcActionInvoker<byte[]> _setPlayerBlobRpc;
        [Rpc]
        private void SetPlayerBlobRpc(byte[] blob)
        {
            // We send this to the lobby server.
        }

        [RpcInvoker("ClearPlayerBlobRpc")]
        private RpcActionInvoker _clearPlayerBlobRpc;
        [Rpc]
        private void ClearPlayerBlobRpc()
        {
            // We send this to the lobby server.
        }

        /// <summary>
        /// Adds a game or replaces the one with the same ID. A blob that fails to deserialize is
        /// dropped without touching the lists.
        /// </summary>
        [Rpc]
        private void AddGameBlobRpc(uint id, byte[] blob, IPEndPoint[] p2pEndPoints)
        {
            // The server sends this to us.

            if (!this._subscriptions.HasFlag(LobbySubscriptions.Games)) { return; }

            using (var stream = new MemoryStream(blob))
            using (var reader = new BinaryReader(stream))
            {
                LobbyGameInfo gameInfo;
                try
                {
                    gameInfo = App.BinarySerializer.Read<LobbyGameInfo>(reader);
                }
                catch
                {
                    // Silently ignore game info that can't be read.
                    return;
                }
                // The lobby ID is turned back into an IP with VirtualLanSocket.IDToIP, the inverse
                // direction of what RequestOpenPort sends.
                gameInfo.EndPoint = new IPEndPoint(VirtualLanSocket.IDToIP(id), port: 0); // The actual game port doesn't matter here; any number will do. We don't include the actual port in the lobby info.
                // Copies the array, so later changes to p2pEndPoints do not reach the stored info.
                gameInfo.P2PEndPoints = new List<IPEndPoint>(p2pEndPoints);

                // Replacing in place keeps the game's position, so bound views keep their order
                // instead of seeing a remove and an add.
                if (this._gamesByID.TryGetValue(id, out var oldGameInfo))
                {
                    var index = this._games.IndexOf(oldGameInfo);
                    this._gamesByID[id] = gameInfo;
                    this._games[index] = gameInfo;
                }
                else
                {
                    this._gamesByID.Add(id, gameInfo);
                    this._games.Add(gameInfo);
                }
                // Cancels a removal that is still pending, so a game that is removed and then
                // re-added survives the next Update.
                this._gamesToRemove.Remove(id);
            }
        }

        [Rpc]
        private void RemoveGameBlobRpc(uint id)
        {
            // The server sends this to us.

            if (!this._subscriptions.HasFlag(LobbySubscriptions.Games)) { return; }

            // Only known IDs are marked, so a remove for a game never received is ignored.
            if (this._gamesByID.ContainsKey(id))
            {
                this._gamesToRemove.Add(id);
            }
        }

        /// <summary>
        /// Mirrors AddGameBlobRpc for players, but sets no endpoint fields.
        /// </summary>
        [Rpc]
        private void AddPlayerBlobRpc(uint id, byte[] blob)
        {
            // The server sends this to us.

            if (!this._subscriptions.HasFlag(LobbySubscriptions.Players)) { return; }

            using (var stream = new MemoryStream(blob))
            using (var reader = new BinaryReader(stream))
            {
                LobbyPlayerInfo playerInfo;
                try
                {
                    playerInfo = App.BinarySerializer.Read<LobbyPlayerInfo>(reader);
                }
                catch
                {
                    return;
                }

                if (this._playersByID.TryGetValue(id, out var oldPlayerInfo))
                {
                    var index = this._players.IndexOf(oldPlayerInfo);
                    this._playersByID[id] = playerInfo;
                    this._players[index] = playerInfo;
                }
                else
                {
                    this._playersByID.Add(id, playerInfo);
                    this._players.Add(playerInfo);
                }
                this._playersToRemove.Remove(id);
            }
        }

        [Rpc]
        private void RemovePlayerBlobRpc(uint id)
        {
            // The server sends this to us.

            if (!this._subscriptions.HasFlag(LobbySubscriptions.Players)) { return; }

            if (this._playersByID.ContainsKey(id))
            {
                this._playersToRemove.Add(id);
            }
        }

        [RpcInvoker("RequestOpenPortRpc")]
        private RpcActionInvoker<uint> _requestOpenPortRpc;
        [Rpc]
        private void RequestOpenPortRpc(uint id)
        {
            // We send this to the lobby server.
        }

        /// <summary>
        /// Sends 10 empty messages to endPoint 100 ms apart, about one second in all. Because the
        /// method is async void, the RPC handler returns at the first await and the rest runs
        /// later. Nothing is sent when P2P is turned off locally.
        /// </summary>
        [Rpc]
        private async void OpenPortRpc(IPEndPoint endPoint)
        {
            // The server sends this to us.

            if (!Settings.AllowP2PConnections) { return; }

            for (var i = 0; i < 10; i++)
            {
                GameApp.Messenger.SendEmptyMessage(endPoint);
                await Task.Delay(100);
            }
        }

        #endregion
    }
}
