/*
 * Serves the lobby game list, player list and chat from one joined Steam lobby, with each member
 * publishing its state as lobby member data under the keys below. Enable stores the flag and then
 * applies subscriptions and local advertisements. SetSubscriptions registers or unregisters Steam
 * callbacks only when a category changes, and fills the lists by scanning the current members.
 * After that, the data-update and chat-update callbacks keep each list and its ID dictionary in
 * step. Chat goes out as lobby chat messages holding a type byte followed by a string. Most
 * operations throw unless enabled, and the setters return silently while the connection is not
 * joined.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Collections;
using Halfling.Gui.Components.DataBinding;
using Halfling.Pooling;
using Halfling.Timing;
using Steamworks;

namespace Garvetix.Multiplayer
{
    /// <summary>
    /// Provides lobby games, players and chat through a Steam lobby. The game metadata is stored
    /// directly in the Steam lobby member data, so all that is needed is the member data.
    /// </summary>
    internal class SteamLobbyProvider : ILobbyProvider, IChatProvider
    {
        ////////////////////////////////////////////////////////////////
        //  CONSTANTS

        #region Const fields

        private const string IN_LOBBY_KEY = "InLobby";
        private const string IN_GAME_KEY = "InGame";
        /// <summary>
        /// Holds the host's LobbyGameInfo as binary, gzip-compressed and base64-encoded; an empty
        /// value means the member hosts no game.
        /// </summary>
        private const string GAME_INFO_KEY = "HostedGameInfo";
        private const string PING_LOCATION_KEY = "PingLocation";
        private const string PLAYER_NAME_KEY = "PlayerName";

        //////////////////////////////////////////////////

        private enum ChatMsgType : byte { PlayerChat }

        #endregion

        ////////////////////////////////////////////////////////////////
        //  FIELDS

        #region Fields

        private readonly SteamLobbyConnection _connection;

        #region Game list

        /// <summary>
        /// Each entry here is also the value in _gamesByID under the host's SteamID; every add or
        /// remove in this class updates both.
        /// </summary>
        private readonly ListDataSource<LobbyGameInfo> _games = new ListDataSource<LobbyGameInfo>(true);
        private readonly Dictionary<CSteamID, LobbyGameInfo> _gamesByID = new Dictionary<CSteamID, LobbyGameInfo>();
        /// <summary>
        /// Attaches the host's ping location string to a LobbyGameInfo without a field; a weak
        /// table does not keep its keys alive.
        /// </summary>
        private readonly ConditionalWeakTable<LobbyGameInfo, string> _pingLocationStrings = new ConditionalWeakTable<LobbyGameInfo, string>();

        #endregion

        #region Player list

        private readonly ListDataSource<LobbyPlayerInfo> _players = new ListDataSource<LobbyPlayerInfo>(true);
        /// <summary>
        /// Paired with _players the same way _gamesByID is paired with _games.
        /// </summary>
        private readonly Dictionary<CSteamID, LobbyPlayerInfo> _playersByID = new Dictionary<CSteamID, LobbyPlayerInfo>();

        #endregion

        #region Subscriptions

        /// <summary>
        /// The last applied subscription set, compared against a new set so callbacks are only
        /// registered or unregistered on a change.
        /// </summary>
        private LobbySubscriptions _subscriptions;

        #endregion

        #endregion

        ////////////////////////////////////////////////////////////////
        //  EVENTS

        #region Events

        event EventHandler<EventArgs> ILobbyProvider.Disconnected
        {
            // Handlers are discarded, so subscribers to Disconnected are never called.
            add { }
            remove { }
        }

        /// <summary>
        /// A backing delegate, so DisableAndClear can drop every chat subscriber at once.
        /// </summary>
        private Action<ChatMessage> e_chatReceived;
        event Action<ChatMessage> IChatProvider.ChatReceived
        {
            add => e_chatReceived += value;
            remove => e_chatReceived -= value;
        }

        #endregion

        ////////////////////////////////////////////////////////////////
        //  CONSTRUCTORS

        #region Constructors

        public SteamLobbyProvider(SteamLobbyConnection lobbyConnection)
        {
            if (lobbyConnection == null)
                throw new ArgumentNullException(nameof(lobbyConnection));
            _connection = lobbyConnection;
        }

        #endregion

        ////////////////////////////////////////////////////////////////
        //  PROPERTIES

        #region Properties

        public bool IsConnected => _connection.IsJoined;

        /// <summary>
        /// Steam relays the connections, so there is no port to open.
        /// </summary>
        void ILobbyProvider.RequestOpenPort(IPEndPoint mainEndPoint)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets if this manager is enabled.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Gets the list of available games in the lobby.
        /// </summary>
        public IDataSource<LobbyGameInfo> Games => _games;
        /// <summary>
        /// Gets the list of available players in the lobby.
        /// </summary>
        public IDataSource<LobbyPlayerInfo> Players => _players;

        public IChatProvider Chat => this;

        public string LobbyName => _connection.LobbyName;
        public LobbyType? LobbyType => _connection.LobbyType;

        /// <summary>
        /// Sending is allowed whenever enabled; SendChat still returns without sending if the lobby
        /// is not joined.
        /// </summary>
        bool IChatProvider.CanSendChat => IsEnabled;

        /// <summary>
        /// The 64-bit SteamID as a decimal string, the same format used as the sender key on
        /// received chat messages.
        /// </summary>
        public string LocalUniquePlayerKey => SteamUser.GetSteamID().m_SteamID.ToString();

        #endregion

        ////////////////////////////////////////////////////////////////
        //  METHODS

        #region Enable/Disable

        /// <summary>
        /// Enables this manager.
        /// </summary>
        /// <param name="subscriptions">The kind of event subscriptions to make.</param>
        /// <param name="localPlayerInfo">Local player info to advertise.</param>
        /// <param name="localGameInfo">Local game info to advertise.</param>
        /// <exception cref="InvalidOperationException">Already enabled.</exception>
        public void Enable(LobbySubscriptions subscriptions = LobbySubscriptions.None,
                           LobbyPlayerInfo localPlayerInfo = null, LobbyGameInfo localGameInfo = null)
        {
            if (IsEnabled)
                throw new InvalidOperationException("Already enabled.");
            // Set before the calls below because each of them throws when not enabled. If not
            // connected, they return without recording the subscriptions or publishing anything.
            IsEnabled = true;

            SetSubscriptions(subscriptions);
            SetLocalLobbyPlayerInfo(localPlayerInfo);
            SetLocalLobbyGameInfo(localGameInfo);
        }
        /// <summary>
        /// Disables this manager, removes any event subscriptions, and clears the games and players
        /// lists.
        /// </summary>
        /// <param name="clearEventSubscribers">Whether to remove all event subscribers, as well.
        /// Note that this makes this manager entirely useless until new subscribers are added.</param>
        /// <exception cref="InvalidOperationException">Currently not enabled.</exception>
        public void DisableAndClear(bool clearEventSubscribers)
        {
            if (!IsEnabled)
                throw new InvalidOperationException("Not enabled.");

            if (clearEventSubscribers)
            {
                // Removing subscribers here happens while the lists still hold entries, before
                // they are cleared below.
                e_chatReceived = null;
                _games.ClearSubscribers();
                _players.ClearSubscribers();
            }

            // These run while still enabled, since they throw otherwise. They unregister callbacks
            // and blank this member's published data.
            SetSubscriptions(LobbySubscriptions.None);
            SetLocalLobbyGameInfo(null);
            SetLocalLobbyPlayerInfo(null);

            IsEnabled = false;
            // Cleared here as well because SetSubscriptions returns early when not connected and
            // would leave the lists untouched.
            _games.Clear();
            _gamesByID.Clear();
            _players.Clear();
            _playersByID.Clear();
        }
        /// <summary>
        /// Updates the list of available games and players in the lobby.
        /// </summary>
        public void Update()
        {
            // Only checks state; the lists change through Steam callbacks, not through this call.
            if (!IsEnabled)
                throw new InvalidOperationException("Not enabled.");
        }

        #endregion

        #region Advertisement

        /// <inheritdoc/>
        /// <exception cref="InvalidOperationException">Not enabled.</exception>
        public void SetSubscriptions(LobbySubscriptions subscriptions)
        {
            if (!IsEnabled)
                throw new InvalidOperationException("Not enabled.");
            if (!IsConnected)
                return; //Make it do nothing, possibly leaving _subscriptions stale until connected

            // Each category is reduced to an old and a new flag, so each branch below acts only on
            // a transition.
            bool oldGames = (_subscriptions & LobbySubscriptions.Games) != 0;
            bool newGames = (subscriptions & LobbySubscriptions.Games) != 0;

            bool oldPlayers = (_subscriptions & LobbySubscriptions.Players) != 0;
            bool newPlayers = (subscriptions & LobbySubscriptions.Players) != 0;

            bool oldChat = (_subscriptions & LobbySubscriptions.Chat) != 0;
            bool newChat = (subscriptions & LobbySubscriptions.Chat) != 0;

            _subscriptions = subscriptions;

            // One data-update callback serves both games and players. It is registered when the
            // first of the two turns on and removed when both are off. For example, going from
            // Games to Games|Players touches neither branch.
            if ((newGames | newPlayers) && !(oldGames | oldPlayers))
                Steam.RegisterCallback<LobbyDataUpdate_t>(OnLobbyDataUpdate);
            else if ((oldGames | oldPlayers) && !(newGames | newPlayers))
                Steam.UnregisterCallback<LobbyDataUpdate_t>(OnLobbyDataUpdate);

            // Newly subscribed players need the join/leave callback. Members already present are
            // then read once, because only later changes raise callbacks.
            if (newPlayers && !oldPlayers)
            {
                Steam.RegisterCallback<LobbyChatUpdate_t>(OnLobbyChatUpdate);
                int n = SteamMatchmaking.GetNumLobbyMembers(_connection.LobbyID);
                for (int i = 0; i < n; ++i)
                {
                    CSteamID playerID = SteamMatchmaking.GetLobbyMemberByIndex(_connection.LobbyID, i);
                    OnPlayerInfoUpdate(playerID);
                }
            }
            else if (oldPlayers && !newPlayers)
                Steam.UnregisterCallback<LobbyChatUpdate_t>(OnLobbyChatUpdate);

            // Games reuse the data-update callback, so only the initial scan of published game
            // info is needed.
            if (newGames && !oldGames)
            {
                int n = SteamMatchmaking.GetNumLobbyMembers(_connection.LobbyID);
                for (int i = 0; i < n; ++i)
                {
                    CSteamID playerID = SteamMatchmaking.GetLobbyMemberByIndex(_connection.LobbyID, i);
                    OnPlayerGameInfoUpdate(playerID);
                }
            }

            if (newChat && !oldChat)
                Steam.RegisterCallback<LobbyChatMsg_t>(OnLobbyChatMsg);
            else if (oldChat && !newChat)
                Steam.UnregisterCallback<LobbyChatMsg_t>(OnLobbyChatMsg);

            // A category that is off keeps no entries; a category that stays on keeps its current
            // lists.
            if (!newGames)
            {
                _games.Clear();
                _gamesByID.Clear();
            }
            if (!newPlayers)
            {
                _players.Clear();
                _playersByID.Clear();
            }
        }

        /// <inheritdoc/>
        /// <exception cref="InvalidOperationException">Not enabled.</exception>
        public void SetLocalLobbyGameInfo(LobbyGameInfo gameInfo)
        {
            if (!IsEnabled)
                throw new InvalidOperationException("Not enabled.");
            if (!IsConnected)
                return;

            if (gameInfo != null)
            {
                // Encoding may clear gameInfo.Mods if the result is too long.
                string gameInfo_b64 = LobbyGameInfoToBase64(gameInfo);
                SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, GAME_INFO_KEY, gameInfo_b64);

                // The ping location is published only when Steam returns a non-negative estimate
                // age; otherwise any earlier published value is left as it was.
                if (SteamNetworkingUtils.GetLocalPingLocation(out SteamNetworkPingLocation_t location) >= 0f)
                {
                    SteamNetworkingUtils.ConvertPingLocationToString(ref location, out string locationStr, 1024);
                    SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, PING_LOCATION_KEY, locationStr);
                }
            }
            else
                SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, GAME_INFO_KEY, "");
        }
        /// <inheritdoc/>
        /// <exception cref="InvalidOperationException">Not enabled.</exception>
        public void SetLocalLobbyPlayerInfo(LobbyPlayerInfo playerInfo)
        {
            if (!IsEnabled)
                throw new InvalidOperationException("Not enabled.");
            if (!IsConnected)
                return;

            // InLobby "true" is what makes other members list this player; null names are
            // published as empty strings.
            if (playerInfo != null)
            {
                SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, IN_LOBBY_KEY, "true");
                SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, IN_GAME_KEY, playerInfo.GameName ?? "");
                SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, PLAYER_NAME_KEY, playerInfo.PlayerName ?? "");
            }
            else
            {
                // A null player info withdraws the listing and blanks the names.
                SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, IN_LOBBY_KEY, "false");
                SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, IN_GAME_KEY, "");
                SteamMatchmaking.SetLobbyMemberData(_connection.LobbyID, PLAYER_NAME_KEY, "");
            }
        }

        /// <inheritdoc/>
        /// <exception cref="ArgumentException"><paramref name="endPoint"/> is not a <see
        /// cref="SteamEndPoint"/>.</exception>
        public Task<Time?> EstimatePing(EndPoint endPoint)
        {
            if (!(endPoint is SteamEndPoint steamEndPoint))
                throw new ArgumentException("EndPoint must be a SteamEndPoint.", nameof(endPoint));

            // Returns null when the host has no listed game, published no ping location, or
            // published one that fails to parse.
            if (!_gamesByID.TryGetValue(steamEndPoint.SteamID.GetSteamID(), out LobbyGameInfo gameInfo) ||
                !_pingLocationStrings.TryGetValue(gameInfo, out string pingLocationString) ||
                !SteamNetworkingUtils.ParsePingLocationString(pingLocationString, out SteamNetworkPingLocation_t pingLocation))
                return Task.FromResult<Time?>(null);

            // A negative result means Steam cannot estimate the ping.
            int ping = SteamNetworkingUtils.EstimatePingTimeFromLocalHost(ref pingLocation);
            if (ping >= 0)
                return Task.FromResult<Time?>(Time.FromMilliseconds(ping));
            else
                return Task.FromResult<Time?>(null);
        }

        void IChatProvider.SendChat(ChatMessage msg)
        {
            if (!IsEnabled)
                throw new InvalidOperationException("Not enabled.");
            if (!IsConnected)
                return;

            // Wire format: one ChatMsgType byte, then the text as a BinaryWriter length-prefixed
            // UTF-8 string, which OnLobbyChatMsg and OnPlayerChatReceived read back in that order.
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8))
            {
                writer.Write((byte)ChatMsgType.PlayerChat);
                writer.Write(msg.Text);
                writer.Flush();
                byte[] buf = buffer.ToArray();
                SteamMatchmaking.SendLobbyChatMsg(_connection.LobbyID, buf, buf.Length);
            }
        }

        #endregion

        #region Lobby event handlers

        #region Callback handlers

        private void OnLobbyDataUpdate(LobbyDataUpdate_t up)
        {
            // Callbacks arrive for every lobby, so other lobbies are ignored.
            if (up.m_ulSteamIDLobby != _connection.LobbyID.m_SteamID)
                return;
            // When the member ID equals the lobby ID, the change is to lobby-level data and is
            // ignored; otherwise that member is refreshed for each subscribed category.
            if (up.m_ulSteamIDMember != up.m_ulSteamIDLobby)
            {
                if ((_subscriptions & LobbySubscriptions.Players) != 0)
                    OnPlayerInfoUpdate(new CSteamID(up.m_ulSteamIDMember));
                if ((_subscriptions & LobbySubscriptions.Games) != 0)
                    OnPlayerGameInfoUpdate(new CSteamID(up.m_ulSteamIDMember));
            }
        }
        private void OnLobbyChatUpdate(LobbyChatUpdate_t up)
        {
            if (up.m_ulSteamIDLobby != _connection.LobbyID.m_SteamID)
                return;

            CSteamID playerID = new CSteamID(up.m_ulSteamIDUserChanged);
            // Bit 0 is the entered flag; bits 1 to 4 are all treated as the member leaving.
            if ((up.m_rgfChatMemberStateChange & (1 << 0)) != 0)
            {
                //User joined the lobby
                string inLobby = SteamMatchmaking.GetLobbyMemberData(_connection.LobbyID, playerID, IN_LOBBY_KEY);
                // Only members that publish InLobby as "true" are listed. An ID that is already
                // present, for example when it was added by an earlier data update, is kept as is.
                if (inLobby == "true")
                {
                    var info = CreateLobbyPlayerInfo(playerID);
                    if (_playersByID.TryAdd(playerID, info))
                        _players.Add(info);
                }
            }
            else if ((up.m_rgfChatMemberStateChange & (1 << 1 | 1 << 2 | 1 << 3 | 1 << 4)) != 0)
            {
                //User left the lobby
                if (_playersByID.Remove(playerID, out LobbyPlayerInfo info))
                    _players.Remove(info);
                // A departing member's hosted game is dropped with them, whether or not games are
                // subscribed.
                if (_gamesByID.Remove(playerID, out LobbyGameInfo gameInfo))
                    _games.Remove(gameInfo);
            }
        }
        private void OnLobbyChatMsg(LobbyChatMsg_t msg)
        {
            if (msg.m_ulSteamIDLobby != _connection.LobbyID.m_SteamID)
                return;

            // Only the len bytes the entry call reports are wrapped for reading.
            byte[] buffer = new byte[4096];
            int len = SteamMatchmaking.GetLobbyChatEntry(_connection.LobbyID, (int)msg.m_iChatID, out CSteamID _, buffer, buffer.Length, out EChatEntryType _);
            var bufferStream = new MemoryStream(buffer, 0, len, false);
            var reader = new BinaryReader(bufferStream, Encoding.UTF8);
            ChatMsgType type;
            // An empty or unreadable message is ignored.
            try { type = (ChatMsgType)reader.ReadByte(); }
            catch (Exception) { return; }
            switch (type)
            {
                // Unknown type bytes fall through and are ignored.
                case ChatMsgType.PlayerChat: OnPlayerChatReceived(msg, reader); break;
            }
        }

        /// <summary>
        /// Runs as async void, so it is not awaited by OnLobbyChatMsg. The subscription is checked
        /// on entry, and the reader is read after any wait.
        /// </summary>
        private async void OnPlayerChatReceived(LobbyChatMsg_t msg, BinaryReader reader)
        {
            if ((_subscriptions & LobbySubscriptions.Chat) == 0)
                return;

            var senderID = new CSteamID(msg.m_ulSteamIDUser);
            //We need this player's name. Request user info if it isn't already cached yet.
            if (SteamFriends.RequestUserInformation(senderID, false))
            {
                // Waits for a persona change for this sender that carries the name flag, so
                // GetPlayerName can fall back to a current persona name.
                await Steam.UntilCallback<PersonaStateChange_t>(info =>
                    info.m_ulSteamID == msg.m_ulSteamIDUser && ((int)info.m_nChangeFlags & (int)EPersonaChange.k_EPersonaChangeName) != 0);
            }
            string senderName = GetPlayerName(senderID);
            string text;
            try { text = reader.ReadString(); }
            catch (Exception) { return; }

            // The last argument is the sender's SteamID as a decimal string, in the same format as
            // LocalUniquePlayerKey.
            e_chatReceived?.Invoke(new ChatMessage(senderName, text, null, msg.m_ulSteamIDUser.ToString()));
        }

        #endregion

        #region Data refreshing

        private LobbyPlayerInfo CreateLobbyPlayerInfo(CSteamID playerID)
        {
            // The local player gets a null endpoint; other members get a SteamEndPoint for their
            // ID.
            return new LobbyPlayerInfo(playerID != SteamUser.GetSteamID() ? new SteamEndPoint(playerID) : null,
                                       GetPlayerName(playerID), GetPlayerInGameName(playerID));
        }

        private string GetPlayerName(CSteamID playerID)
        {
            // The name a member publishes in the lobby comes first; an empty or missing value
            // falls back to the Steam persona name.
            string s = SteamMatchmaking.GetLobbyMemberData(_connection.LobbyID, playerID, PLAYER_NAME_KEY);
            if (string.IsNullOrEmpty(s))
                return SteamFriends.GetFriendPersonaName(playerID);
            return s;
        }
        private string GetPlayerInGameName(CSteamID playerID)
        {
            // An empty value becomes null, so null means the member is not in a game.
            string s = SteamMatchmaking.GetLobbyMemberData(_connection.LobbyID, playerID, IN_GAME_KEY);
            if (string.IsNullOrEmpty(s))
                return null;
            return s;
        }

        private void OnPlayerInfoUpdate(CSteamID playerID)
        {
            string inLobby = SteamMatchmaking.GetLobbyMemberData(_connection.LobbyID, playerID, IN_LOBBY_KEY);
            // A member is listed only while it publishes InLobby as "true". A known member is
            // updated in place and its index is signalled; an unknown one is added. Any other
            // value removes the member.
            if (inLobby == "true")
            {
                if (_playersByID.TryGetValue(playerID, out var info))
                {
                    info.GameName = GetPlayerInGameName(playerID);
                    info.PlayerName = GetPlayerName(playerID);
                    int i = _players.IndexOf(info);
                    _players.TriggerUpdate(i);
                }
                else
                {
                    info = CreateLobbyPlayerInfo(playerID);
                    _playersByID.Add(playerID, info);
                    _players.Add(info);
                }
            }
            else
            {
                if (_playersByID.Remove(playerID, out var info))
                    _players.Remove(info);
            }
        }

        private static string LobbyGameInfoToBase64(LobbyGameInfo gameInfo)
        {
            string gameInfo_b64;
            // The GZipStream leaves the memory stream open, so the compressed bytes, flushed when
            // the writer and zip stream are disposed, can be read afterwards up to Length.
            using (var gameInfo_gzip = TempMemoryStream.Alloc())
            {
                using (var gameInfo_gzip_gz = new GZipStream(gameInfo_gzip, CompressionMode.Compress, true))
                using (var gameInfo_gzip_gz_b = new BinaryWriter(gameInfo_gzip_gz))
                    Halfling.App.BinarySerializer.Write(gameInfo_gzip_gz_b, gameInfo);
                gameInfo_b64 = Convert.ToBase64String(gameInfo_gzip.GetBuffer(), 0, (int)gameInfo_gzip.Length);
            }
            // Above 6144 characters with mods present, the caller's Mods list is cleared and the
            // info is encoded again. The second pass has no mods, so it always returns. For
            // example, 7000 characters with 3 mods leads to one re-encode, returned whatever its
            // length.
            if (gameInfo_b64.Length > 6144 && gameInfo.Mods.Count > 0)
            {
                //We may have to start overriding mods
                gameInfo.Mods.Clear();
                return LobbyGameInfoToBase64(gameInfo);
            }
            else
                return gameInfo_b64;
        }
        private void OnPlayerGameInfoUpdate(CSteamID playerID)
        {
            string serverInfo = SteamMatchmaking.GetLobbyMemberData(_connection.LobbyID, playerID, GAME_INFO_KEY);
            // A missing or empty value removes any listed game for this member.
            if (serverInfo != null && serverInfo.Length > 0)
            {
                try
                {
                    byte[] data = Convert.FromBase64String(serverInfo);
                    using (var serverInfo_gzip = new MemoryStream(data))
                    using (var serverInfo_gunzip = new GZipStream(serverInfo_gzip, CompressionMode.Decompress))
                    using (var serverInfo_gunzip_b = new BinaryReader(serverInfo_gunzip))
                    {
                        //Avoid allocating if this game was already in the list
                        if (_gamesByID.TryGetValue(playerID, out LobbyGameInfo gameInfo))
                        {
                            // Reading into the existing object keeps its identity, so IndexOf
                            // finds it and its ping table entry stays keyed to it.
                            Halfling.App.BinarySerializer.ReadContent(serverInfo_gunzip_b, gameInfo);

                            void _UpdatePingLocation()
                            {
                                string locationStr = SteamMatchmaking.GetLobbyMemberData(_connection.LobbyID, playerID, PING_LOCATION_KEY);
                                if (!string.IsNullOrEmpty(locationStr))
                                    _pingLocationStrings.AddOrUpdate(gameInfo, locationStr);
                                else
                                    _pingLocationStrings.Remove(gameInfo);
                            }
                            _UpdatePingLocation();

                            int i = _games.IndexOf(gameInfo);
                            _games.TriggerUpdate(i);
                        }
                        else
                        {
                            gameInfo = Halfling.App.BinarySerializer.Read<LobbyGameInfo>(serverInfo_gunzip_b);
                            // The endpoint is not part of the published data; it is set to the
                            // publishing member.
                            gameInfo.EndPoint = new SteamEndPoint(playerID);

                            void _UpdatePingLocation()
                            {
                                string locationStr = SteamMatchmaking.GetLobbyMemberData(_connection.LobbyID, playerID, PING_LOCATION_KEY);
                                if (!string.IsNullOrEmpty(locationStr))
                                    _pingLocationStrings.AddOrUpdate(gameInfo, locationStr);
                                else
                                    _pingLocationStrings.Remove(gameInfo);
                            }
                            _UpdatePingLocation();

                            // Both collections are updated only after a successful read, so a
                            // failure above adds nothing.
                            _gamesByID.Add(playerID, gameInfo);
                            _games.Add(gameInfo);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any decode or read failure, including bad base64 or gzip, drops this
                    // member's game from the list.
                    if (_gamesByID.Remove(playerID, out LobbyGameInfo gameInfo))
                        _games.Remove(gameInfo);
                }
            }
            else
            {
                if (_gamesByID.Remove(playerID, out LobbyGameInfo gameInfo))
                    _games.Remove(gameInfo);
            }
        }

        #endregion

        #endregion
    }
}
