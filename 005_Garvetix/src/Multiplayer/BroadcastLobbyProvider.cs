/*
 * Keeps lobby lists of games and players and a chat feed in sync over a Broadcaster, which it
 * splits into three channels for game updates, player updates and chat. SendChat, Update,
 * DisableAndClear and the Set methods throw unless Enable has run, and DisableAndClear undoes
 * Enable so it can be called again. When set, the local game and the local player sit at index 0
 * of their lists and Update resends them. Remote entries are keyed by the sender's endpoint with a
 * last-seen time, and Update drops those that go quiet. Each incoming handler ignores messages
 * whose category is not in the current subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Halfling;
using Halfling.Gui.Components.DataBinding;
using Halfling.Network;
using Halfling.Serialization.Binary;
using Halfling.Timing;

namespace Garvetix.Multiplayer {

    class BroadcastLobbyProvider : ILobbyProvider, IChatProvider {
        public bool IsEnabled {
            get;
            private set;
        }

        /// <summary>
        /// When _hasLocalGame is true, index 0 holds the local game and remote games follow, one
        /// per sender endpoint.
        /// </summary>
        private readonly ListDataSource<LobbyGameInfo> _games = new ListDataSource<LobbyGameInfo>(true);
        private readonly Broadcaster _broadcaster;
        private ChannelSplitter8 _splitter;
        private IChannel _gameUpdateChannel, _playerUpdateChannel, _chatChannel;
        /// <summary>
        /// Games, Players and Chat flags; each receive handler checks only its own flag, and 0 also
        /// switches off receiving on the broadcaster.
        /// </summary>
        private LobbySubscriptions _subscriptions;

        private bool _hasLocalGame;
        private Time _lastLocalGameUpdateTime;
        /// <summary>
        /// Last time a message arrived from each remote host; its keys match the endpoints of the
        /// remote entries in _games, and both ExpireRemoteGames and OnGameUpdateReceived depend on
        /// that pairing.
        /// </summary>
        private readonly Dictionary<IPEndPoint, Time> _lastRemoteGameUpdateTimes = new Dictionary<IPEndPoint, Time>();
        private bool _hasLocalPlayer;
        private Time _lastLocalPlayerUpdateTime;
        private readonly ListDataSource<LobbyPlayerInfo> _players = new ListDataSource<LobbyPlayerInfo>(true);
        private readonly Dictionary<IPEndPoint, Time> _lastRemotePlayerUpdateTimes = new Dictionary<IPEndPoint, Time>();

        /// <summary>
        /// Backing delegate for IChatProvider.ChatReceived, kept as a field so DisableAndClear can
        /// drop every handler at once.
        /// </summary>
        private Action<ChatMessage> e_chatReceived;

        #region ILobbyProvider
        /// <summary>
        /// A broadcast has no connection to lose, so handlers are accepted and never called, and
        /// IsConnected is always true.
        /// </summary>
        event EventHandler<EventArgs> ILobbyProvider.Disconnected { add { } remove { } }

        public IDataSource<LobbyGameInfo> Games => _games;

        public IDataSource<LobbyPlayerInfo> Players => _players;

        public IChatProvider Chat => this;

        bool ILobbyProvider.IsConnected => true;

        void ILobbyProvider.RequestOpenPort(IPEndPoint mainEndPoint) {
            throw new NotSupportedException();
        }
        #endregion ILobbyProvider

        #region IChatProvider
        event Action<ChatMessage> IChatProvider.ChatReceived {
            add { e_chatReceived += value; }
            remove { e_chatReceived -= value; }
        }

        bool IChatProvider.CanSendChat => IsEnabled;

        /// <summary>
        /// A chat message is one serialized ChatMessage with no leading flag, unlike game and
        /// player messages.
        /// </summary>
        void IChatProvider.SendChat(ChatMessage msg) {
            if(!IsEnabled) {
                throw new InvalidOperationException("Not enabled.");
            }
            using(var messageData = MessageData.Alloc()) {
                App.BinarySerializer.Write(messageData.GetWriter(true), msg);
                _chatChannel.SendMessage(messageData, TransmitMode.None);
            }
        }
        #endregion IChatProvider

        public BroadcastLobbyProvider(Broadcaster broadcaster) {
            if(broadcaster == null) {
                throw new ArgumentNullException(nameof(broadcaster));
            }
            _broadcaster = broadcaster;
        }

        /// <summary>
        /// A subscriptions value of 0 receives nothing, and a null local info means nothing is
        /// announced for that list until the matching Set method is called.
        /// </summary>
        public void Enable(LobbySubscriptions subscriptions = 0, LobbyPlayerInfo localPlayerInfo = null, LobbyGameInfo localGameInfo = null) {
            if(IsEnabled) {
                throw new InvalidOperationException("Already enabled.");
            }
            _splitter = new ChannelSplitter8(_broadcaster, 0);
            _gameUpdateChannel = _splitter.OpenChannel(6);
            _playerUpdateChannel = _splitter.OpenChannel(7);
            _chatChannel = _splitter.OpenChannel(3);
            _gameUpdateChannel.MessageReceived += OnGameUpdateReceived;
            _playerUpdateChannel.MessageReceived += OnPlayerUpdateReceived;
            _chatChannel.MessageReceived += OnChatMessageReceived;
            _broadcaster.EnableReceiving = (uint)_subscriptions != 0;

            // IsEnabled is set before the three calls below because each of them throws while it
            // is false; a non-null local info is sent at once.
            IsEnabled = true;
            SetSubscriptions(subscriptions);
            SetLocalLobbyPlayerInfo(localPlayerInfo);
            SetLocalLobbyGameInfo(localGameInfo);
        }

        /// <summary>
        /// Clearing the local infos before closing the splitter sends remove messages while the
        /// channels are still open, so peers drop this host right away instead of waiting for
        /// expiry. The lists and timestamp maps are emptied last, leaving the object ready for
        /// another Enable.
        /// </summary>
        public void DisableAndClear(bool clearEventSubscribers) {
            if(!IsEnabled) {
                throw new InvalidOperationException("Not enabled.");
            }
            // Handlers are dropped before the removals below, so they don't see the lists being
            // emptied.
            if(clearEventSubscribers) {
                e_chatReceived = null;
                _games.ClearSubscribers();
                _players.ClearSubscribers();
            }
            SetSubscriptions(0);
            SetLocalLobbyGameInfo(null);
            SetLocalLobbyPlayerInfo(null);
            IsEnabled = false;
            _broadcaster.EnableReceiving = false;
            _splitter.Close();
            _splitter = null;
            _gameUpdateChannel = null;
            _playerUpdateChannel = null;
            _chatChannel = null;

            _games.Clear();
            _lastRemoteGameUpdateTimes.Clear();
            _players.Clear();
            _lastRemotePlayerUpdateTimes.Clear();
        }

        /// <summary>
        /// Local entries are resent every UPDATE_INTERVAL, and a remote entry not refreshed within
        /// EXPIRE_TIME is dropped, so a peer survives about four missed resends.
        /// </summary>
        private static readonly Time UPDATE_INTERVAL = 1f;
        private static readonly Time EXPIRE_TIME = 5f;

        /// <summary>
        /// Resends happen only here, so calling this less often than EXPIRE_TIME lets peers expire
        /// the local entries.
        /// </summary>
        public void Update() {
            if(!IsEnabled) {
                throw new InvalidOperationException("Not enabled.");
            }
            // Example: last sent at 10.0, so a clock of 10.7 skips the resend and 11.0 resends
            // _games[0], the local game.
            if(_hasLocalGame && App.Clock.Time >= _lastLocalGameUpdateTime + UPDATE_INTERVAL) {
                SendGameUpdate(_games[0]);
            }
            if(_hasLocalPlayer && App.Clock.Time >= _lastLocalPlayerUpdateTime + UPDATE_INTERVAL) {
                SendPlayerUpdate(_players[0]);
            }
            ExpireRemoteGames();
            ExpireRemotePlayers();
        }

        /// <summary>
        /// Dropping Games or Players removes every remote entry of that list along with its
        /// timestamps but keeps the local entry. For example, a local game plus three remote games
        /// gives RemoveRange(1, 3), which leaves one entry.
        /// </summary>
        public void SetSubscriptions(LobbySubscriptions subscriptions) {
            if(!IsEnabled) {
                throw new InvalidOperationException("Not enabled.");
            }
            _subscriptions = subscriptions;
            _broadcaster.EnableReceiving = (uint)_subscriptions != 0;

            if((_subscriptions & LobbySubscriptions.Games) == 0) {
                if(_hasLocalGame) {
                    _games.RemoveRange(1, _games.Count - 1);
                } else {
                    _games.Clear();
                }
                _lastRemoteGameUpdateTimes.Clear();
            }
            if((_subscriptions & LobbySubscriptions.Players) == 0) {
                if(_hasLocalPlayer) {
                    _players.RemoveRange(1, _players.Count - 1);
                } else {
                    _players.Clear();
                }
                _lastRemotePlayerUpdateTimes.Clear();
            }
        }

        /// <summary>
        /// A non-null value replaces or inserts the local game at index 0 and is broadcast at once,
        /// which also restarts the resend timer. A null value removes the local game and sends a
        /// remove message, and null with no local game set does nothing.
        /// </summary>
        public void SetLocalLobbyGameInfo(LobbyGameInfo gameInfo) {
            if(!IsEnabled) {
                throw new InvalidOperationException("Not enabled.");
            }
            if(gameInfo != null) {
                if(_hasLocalGame) {
                    _games[0] = gameInfo;
                } else {
                    _games.Insert(0, gameInfo);
                    _hasLocalGame = true;
                }
                SendGameUpdate(gameInfo);
            } else if(_hasLocalGame) {
                _games.RemoveAt(0);
                _hasLocalGame = false;
                SendGameRemove();
            }
        }

        public void SetLocalLobbyPlayerInfo(LobbyPlayerInfo playerInfo) {
            if(!IsEnabled) {
                throw new InvalidOperationException("Not enabled.");
            }
            if(playerInfo != null) {
                if(_hasLocalPlayer) {
                    _players[0] = playerInfo;
                } else {
                    _players.Insert(0, playerInfo);
                    _hasLocalPlayer = true;
                }
                SendPlayerUpdate(playerInfo);
            } else if(_hasLocalPlayer) {
                _players.RemoveAt(0);
                _hasLocalPlayer = false;
                SendPlayerRemove();
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt doesn't shift entries still to be checked, and stops before
        /// index 0 when it holds the local game, which has no timestamp. Example: last update at
        /// 20, so a clock of 25 keeps the entry and 25.1 removes it.
        /// </summary>
        private void ExpireRemoteGames() {
            for(int start = _hasLocalGame ? 1 : 0, i = _games.Count - 1; i >= start; i--) {
                IPEndPoint remoteEP = _games[i].EndPoint;
                Time lastUpdateTime = _lastRemoteGameUpdateTimes[remoteEP];
                if(App.Clock.Time > lastUpdateTime + EXPIRE_TIME) {
                    _games.RemoveAt(i);
                    _lastRemoteGameUpdateTimes.Remove(remoteEP);
                }
            }
        }

        /// <summary>
        /// Game message layout is a true flag followed by the serialized info, while SendGameRemove
        /// sends a lone false. The time is stamped on send, so Update waits a full interval after
        /// any send.
        /// </summary>
        private void SendGameUpdate(LobbyGameInfo info) {
            using(var messageData = MessageData.Alloc()) {
                var writer = messageData.GetWriter(true);
                writer.Write(true);
                App.BinarySerializer.Write(writer, info);
                _gameUpdateChannel.SendMessage(messageData, TransmitMode.None);
                _lastLocalGameUpdateTime = App.Clock.Time;
            }
        }

        private void SendGameRemove() {
            using(var messageData = MessageData.Alloc()) {
                var writer = messageData.GetWriter(true);
                writer.Write(false);
                _gameUpdateChannel.SendMessage(messageData, TransmitMode.None);
            }
        }

        /// <summary>
        /// A remote game is identified by the sender's endpoint, which is copied into EndPoint
        /// after reading. The search for an existing entry starts past the local slot, and any read
        /// error is swallowed, dropping the message.
        /// </summary>
        private void OnGameUpdateReceived(object sender, MessageReceivedEventArgs e) {
            if((_subscriptions & LobbySubscriptions.Games) == 0) {
                return;
            }
            try {
                var reader = e.Message.Data.GetReader(true);
                var hostEP = e.Message.SenderIPEP;
                if(reader.ReadBoolean()) {
                    var info = App.BinarySerializer.Read<LobbyGameInfo>(reader);
                    info.EndPoint = hostEP;
                    if(_lastRemoteGameUpdateTimes.ContainsKey(hostEP)) {
                        int startIndex = _hasLocalGame ? 1 : 0, index = _games.FindIndex(startIndex, (LobbyGameInfo i) => object.Equals(i.EndPoint, hostEP));
                        _games[index] = info;
                        _lastRemoteGameUpdateTimes[hostEP] = App.Clock.Time;
                    } else {
                        _games.Add(info);
                        _lastRemoteGameUpdateTimes.Add(hostEP, App.Clock.Time);
                    }
                } else if(_lastRemoteGameUpdateTimes.ContainsKey(hostEP)) {
                    // A remove from a host with no entry is ignored.
                    _lastRemoteGameUpdateTimes[hostEP] = Time.NegativeInfinity;
                    // Note: Expiration code will take care of removing from the list
                }
            } catch {
            }
        }

        /// <summary>
        /// Same pass as ExpireRemoteGames, keyed by PlayerEP and skipping the local player at index
        /// 0.
        /// </summary>
        private void ExpireRemotePlayers() {
            for(int start = _hasLocalPlayer ? 1 : 0, i = _players.Count - 1; i >= start; i--) {
                IPEndPoint remoteEP = _players[i].PlayerEP;
                Time lastUpdateTime = _lastRemotePlayerUpdateTimes[remoteEP];
                if(App.Clock.Time > lastUpdateTime + EXPIRE_TIME) {
                    _players.RemoveAt(i);
                    _lastRemotePlayerUpdateTimes.Remove(remoteEP);
                }
            }
        }

        /// <summary>
        /// Same layout and timer stamping as SendGameUpdate, sent on the player channel.
        /// </summary>
        private void SendPlayerUpdate(LobbyPlayerInfo info) {
            using(var messageData = MessageData.Alloc()) {
                var writer = messageData.GetWriter(true);
                writer.Write(true);
                App.BinarySerializer.Write(writer, info);
                _playerUpdateChannel.SendMessage(messageData, TransmitMode.None);
                _lastLocalPlayerUpdateTime = App.Clock.Time;
            }
        }

        private void SendPlayerRemove() {
            using(var messageData = MessageData.Alloc()) {
                var writer = messageData.GetWriter(true);
                writer.Write(false);
                _playerUpdateChannel.SendMessage(messageData, TransmitMode.None);
            }
        }

        /// <summary>
        /// Mirror of OnGameUpdateReceived for players, with the sender's endpoint written into
        /// PlayerEP.
        /// </summary>
        private void OnPlayerUpdateReceived(object sender, MessageReceivedEventArgs e) {
            if((_subscriptions & LobbySubscriptions.Players) == 0) {
                return;
            }
            try {
                var reader = e.Message.Data.GetReader(true);
                var playerEP = e.Message.SenderIPEP;
                if(reader.ReadBoolean()) {
                    var info = App.BinarySerializer.Read<LobbyPlayerInfo>(reader);
                    info.PlayerEP = playerEP;
                    if(_lastRemotePlayerUpdateTimes.ContainsKey(playerEP)) {
                        int startIndex = _hasLocalPlayer ? 1 : 0, index = _players.FindIndex(startIndex, (LobbyPlayerInfo i) => object.Equals(i.PlayerEP, playerEP));
                        _players[index] = info;
                        _lastRemotePlayerUpdateTimes[playerEP] = App.Clock.Time;
                    } else {
                        _players.Add(info);
                        _lastRemotePlayerUpdateTimes.Add(playerEP, App.Clock.Time);
                    }
                } else if(_lastRemotePlayerUpdateTimes.ContainsKey(playerEP)) {
                    _lastRemotePlayerUpdateTimes[playerEP] = Time.NegativeInfinity;
                    // Note: Expiration code will take care of removing from the list
                }
            } catch {
            }
        }

        /// <summary>
        /// Only deserialization is inside the try, so a bad message is dropped while an exception
        /// thrown by a handler still propagates.
        /// </summary>
        private void OnChatMessageReceived(object sender, MessageReceivedEventArgs e) {
            if((_subscriptions & LobbySubscriptions.Chat) == 0) {
                return;
            }
            ChatMessage chatMessage;
            try {
                var reader = e.Message.Data.GetReader(true);
                chatMessage = App.BinarySerializer.Read<ChatMessage>(reader);
            } catch {
                return;
            }
            e_chatReceived?.Invoke(chatMessage);
        }
    }

}
