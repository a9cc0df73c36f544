using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Modes.Pvp;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Platforms;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Gui.Multiplayer {
	/// <summary>
	/// The screen where a multiplayer game is set up before it starts, and where its players come
	/// back to between matches. The host opens it with no connection: it takes the players who
	/// join (checking their join request), picks the mode and its settings, and starts the game.
	/// A client opens it with its connection to the host and follows the host's choices. Every
	/// player picks the ships it brings and its team, as the mode allows, and says it is ready.
	/// </summary>
	/// <remarks>
	/// The screen talks over the connections between the host and its clients, split as
	/// <see cref="ChannelIDs"/> names: the chat, the setup RPCs (the players, their teams and
	/// readiness, the mode, and the settings of the mode's config GUI) and the launch flow, which
	/// carries what does not fit one message (the ships, and the game's start) in pieces. The host
	/// relays everything: a client asks, the host decides and tells everyone. The channels are open
	/// while the screen is on the stack; the game uses the same connections while it runs.
	/// </remarks>
	class GameSetupScreen : GuiRoot, IDisposable, MPModeConfigGui.IGameInfo {
		/// <summary>
		/// A player of the game being set up, as every machine knows it.
		/// </summary>
		sealed class SetupPlayer : MPModeConfigGui.IPlayerInfo {
			readonly GameSetupScreen _screen;
			int _team;

			public SetupPlayer(GameSetupScreen screen, MessengerID playerID, MachineID machineID, string name, bool isHost, int team) {
				_screen = screen;
				PlayerID = playerID;
				MachineID = machineID;
				Name = name;
				IsHostPlayer = isHost;
				_team = team;
			}

			public MessengerID PlayerID { get; }
			public MachineID MachineID { get; }
			public string Name { get; }
			public bool IsLocalPlayer => PlayerID == GameApp.Messenger.UniqueID;
			public bool IsHostPlayer { get; }
			public bool IsAIPlayer => false;
			public ID<ShipAIRules>? AIType => null;
			public bool IsReady { get; set; }

			/// <summary>
			/// The ships the player brings, in slot order.
			/// </summary>
			public List<MPShipInit> Ships { get; set; } = new List<MPShipInit>();

			public int Team {
				get => _team;
				set {
					if (value == _team) return;
					_team = value;
					TeamChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			public int ShipCount => Ships.Count;
			public int TotalShipValue => Ships.Sum(s => s.ShipCost);
			public int GetShipCost(int shipIndex) => Ships[shipIndex].ShipCost;
			public int IndexOnTeam => _screen._players.Where(p => p.Team == Team).ToList().IndexOf(this);

			public event EventHandler<EventArgs> TeamChanged;
		}

		/// <summary>
		/// What a message of the launch flow carries.
		/// </summary>
		enum LaunchData : byte {
			/// <summary>A player's ships: the player's ID, then the list.</summary>
			Ships,
			/// <summary>The game's start: its <see cref="GameInit"/>, then the <see cref="MPNetworkSetupInfo"/>.</summary>
			Start,
		}

		const int TeamNone = int.MinValue;

		readonly RemoteConnection _hostConnection;
		readonly ILobbyProvider _lobbyProvider;
		readonly string _playerName;
		readonly ConnectionSet<RemoteConnection> _connections;
		readonly RpcManager _rpcManager;
		readonly List<SetupPlayer> _players = new List<SetupPlayer>();
		readonly Dictionary<MessengerID, MemoryStream> _launchDataIn = new Dictionary<MessengerID, MemoryStream>();
		readonly LayoutBox _centerColumn;
		readonly LayoutBox _configBox;
		readonly ScrollBox _playersBox;
		readonly DropList<ListItem> _modeList;
		readonly Button _startBtn;
		readonly ToggleButton _readyBtn;
		readonly TextEditField _password;
		ChannelSplitter8 _splitter;
		IChannel _launchChannel;
		ChatBox _chatBox;
		string _modeID;
		MPModeConfigGui _config;
		IAppState _matchResults;
		bool _playersChanged;
		bool _settingReady;
		bool _disposed;

		[RpcInvoker(nameof(AddPlayerRpc))]
		readonly RpcActionInvoker<MessengerID, MachineID, string, bool, int, bool> _addPlayerRpc;

		[RpcInvoker(nameof(RemovePlayerRpc))]
		readonly RpcActionInvoker<MessengerID, PlayerLeaveCause> _removePlayerRpc;

		[RpcInvoker(nameof(SetTeamRpc))]
		readonly RpcActionInvoker<MessengerID, int> _setTeamRpc;

		[RpcInvoker(nameof(SetReadyRpc))]
		readonly RpcActionInvoker<MessengerID, bool> _setReadyRpc;

		[RpcInvoker(nameof(SetModeRpc))]
		readonly RpcActionInvoker<string> _setModeRpc;

		[RpcInvoker(nameof(RequestStateRpc))]
		readonly RpcActionInvoker _requestStateRpc;

		public MenuBackground Background { get; }

		/// <summary>
		/// The chat records shared by the lobby, this screen and the game's chat box.
		/// </summary>
		public ListDataSource<ChatRecord> ChatMessages { get; }

		/// <summary>
		/// Whether the local player hosts the game (the screen was opened without a connection to a
		/// host).
		/// </summary>
		public bool IsHost => _hostConnection == null;

		/// <summary>
		/// Whether the screen is shown (rather than the game it started).
		/// </summary>
		bool IsOpen => _splitter != null;

		/// <summary>
		/// The mode config GUI shown, null on a client until the host has told its mode.
		/// </summary>
		public MPModeConfigGui ModeConfigGui => _config;

		/// <summary>
		/// The players in the order they joined, the host first.
		/// </summary>
		public IEnumerable<MPModeConfigGui.IPlayerInfo> Players => _players;

		public MPModeConfigGui.IPlayerInfo LocalPlayer => _players.FirstOrDefault(p => p.IsLocalPlayer);

		bool MPModeConfigGui.IGameInfo.IsPrototype => false;

		RpcManager MPModeConfigGui.IGameInfo.RpcManager => _rpcManager;

		public event EventHandler<MPModeConfigGui.PlayerEventArgs> PlayerAdded;

		public event EventHandler<MPModeConfigGui.PlayerEventArgs> PlayerRemoved;

		/// <param name="hostConnection">The connection to the host, or null when the local player
		/// hosts.</param>
		/// <param name="lobbyProvider">The lobby the game is listed in.</param>
		/// <param name="background">The menu background, owned by this screen.</param>
		/// <param name="playerName">The local player's sanitised name.</param>
		/// <param name="chatMessages">The lobby's chat so far, or null to start empty.</param>
		public GameSetupScreen(RemoteConnection hostConnection, ILobbyProvider lobbyProvider, MenuBackground background,
			string playerName, ListDataSource<ChatRecord> chatMessages) {
			if (lobbyProvider == null) throw new ArgumentNullException(nameof(lobbyProvider));
			if (background == null) throw new ArgumentNullException(nameof(background));

			_hostConnection = hostConnection;
			_lobbyProvider = lobbyProvider;
			_playerName = playerName ?? "";
			ChatMessages = chatMessages ?? new ListDataSource<ChatRecord>();
			_connections = new ConnectionSet<RemoteConnection>(hostConnection != null ? new[] { hostConnection } : Array.Empty<RemoteConnection>());
			_rpcManager = new RpcManager(GameApp.Messenger, null, App.BinarySerializer, IsHost);
			new RpcReflector(_rpcManager).RegisterRpcsFor(this);

			AutoClear = false;

			Background = background;
			AddChild(Background);

			var toolTipLabel = new ToolTipLabel();
			AddDropTarget(toolTipLabel);
			ToolTipDisplay = toolTipLabel;

			var layout = new LayoutBox {
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { Flags = NineSliceFlags.None }
			};
			AddChild(layout);

			var topBox = new LayoutBox(WidgetRules.Instance.MainMenuBox) {
				DockMode = DockMode.Top,
				Height = 50f,
				AnchorRect = AnchorPresets.TopStretch,
				NineSlice = { Flags = NineSliceFlags.Left | NineSliceFlags.Right },
			};
			layout.DockedChildren.Add(topBox);

			var backButton = new Button(WidgetRules.Instance.MainMenuButton) {
				Hotkey = Inputs.General.Cancel,
				AutoSize = { AutoWidthMode = AutoSizeMode.Enable },
				DockMode = DockMode.Left,
				TextProvider = Strings.KeyString("Misc/MenuBack")
			};
			topBox.DockedChildren.Add(backButton);
			backButton.Clicked += (a, b) => LeaveToLobby();

			_startBtn = new Button(WidgetRules.Instance.MainMenuButton) {
				AutoSize = { AutoWidthMode = AutoSizeMode.Enable },
				DockMode = DockMode.Right,
				TextProvider = Strings.KeyString("NewGame/StartNewGame"),
				SelfActive = IsHost,
				SelfInputActive = false
			};
			topBox.DockedChildren.Add(_startBtn);
			_startBtn.Clicked += OnStartClicked;

			_readyBtn = new ToggleButton {
				AutoSize = { AutoWidthMode = AutoSizeMode.Enable, WidthPadding = 20f },
				DockMode = DockMode.Right,
				TextProvider = Strings.KeyString("GameSetupScreen/Ready"),
				SelfActive = !IsHost,
				SelfInputActive = false
			};
			topBox.DockedChildren.Add(_readyBtn);
			_readyBtn.SelectionChanged += OnReadyChanged;

			_centerColumn = new LayoutBox {
				NineSlice = { Flags = NineSliceFlags.None },
				AnchorRect = new Rect(0.5f, 0f, 0f, 1f),
				Left = -502f,
				Right = 502f,
				DockedChildren = {
					BorderPadding = new Borders(10f),
					WidgetPadding = new Vector2(10f),
					RemainderPadding = new Borders(10f, 10f, 0f, 0f)
				}
			};
			layout.AddChild(_centerColumn);

			var modeRow = new LayoutBox {
				DockMode = DockMode.Top,
				Height = 36f,
				NineSlice = { Flags = NineSliceFlags.None }
			};
			_centerColumn.DockedChildren.Add(modeRow);

			_modeList = new DropList<ListItem> {
				PercentileRect = new Rect(0f, 0f, 50f, 100f),
				Right = -5f,
				SelfInputActive = IsHost
			};
			_modeList.StateDisabledTextRenderer.CopySettingsFrom(_modeList.StateNormalTextRenderer);
			_modeList.StateDisabledTextRenderer.SelfActive = false;
			foreach (var mode in MPModes.ModesInOrder) {
				_modeList.ListBox.Children.Add(new ListItem {
					TextProvider = mode.Metadata.NameKey,
					ToolTips = { TextProvider = mode.Metadata.DescriptionKey },
					UserData = mode.Metadata.ID
				});
			}
			modeRow.AddChild(_modeList);

			// Only the host has a password; a player who joins has to give it.
			_password = new TextEditField(TextEditField.DefaultSingleLinePassword);
			_password.TextChanged += (a, b) => RefreshLobbyGameInfo();
			var passwordBox = UITools.WrapInLabeledBox(_password, Strings.KeyString("GameSetupScreen/Password"), 40, 36f);
			passwordBox.PercentileRect = new Rect(50f, 0f, 50f, 100f);
			passwordBox.Left = 5f;
			passwordBox.SelfActive = IsHost;
			modeRow.AddChild(passwordBox);

			var configScroll = new ScrollBox {
				DockMode = DockMode.Left,
				PercentileWidth = 45f,
				NineSlice = { Flags = NineSliceFlags.None }
			};
			_centerColumn.DockedChildren.Add(configScroll);
			_configBox = new LayoutBox {
				AnchorRect = AnchorPresets.TopStretch,
				NineSlice = { Flags = NineSliceFlags.None },
				AutoSize = { AutoHeightMode = AutoSizeMode.Independent },
				Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom }
			};
			configScroll.AddChild(_configBox);

			_playersBox = new ScrollBox {
				DockMode = DockMode.Top,
				PercentileHeight = 60f
			};
			_playersBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			_playersBox.Children.WidgetPadding = new Vector2(0f, 5f);
			_centerColumn.DockedChildren.Add(_playersBox);

			if (IsHost) {
				GameApp.Messenger.ConnectionRequested += OnConnectionRequested;
				AddPlayer(new SetupPlayer(this, GameApp.Messenger.UniqueID, App.Platform.MachineID, _playerName, true, 0));
			}
			Open();
			if (IsHost) {
				_modeList.ListBox.Children[0].IsSelected = true;
				SetMode(MPModes.ModesInOrder[0].Metadata.ID);
			}
			// Subscribed after the first mode is set, so only a choice of the host changes it.
			_modeList.ListBox.SelectionManager.WidgetSelected += OnModeSelected;
		}

		#region Opening and closing

		protected override void Pushed() {
			base.Pushed();
			Open();
		}

		protected override void Popped() {
			base.Popped();
			Close();
		}

		/// <summary>
		/// Opens the channels to the other players (when the screen is first shown, and when the
		/// players come back to it after a match), lists the game in the lobby, and has a client
		/// ask the host for the game's state.
		/// </summary>
		void Open() {
			if (IsOpen || _disposed) return;

			_splitter = new ChannelSplitter8(_connections.Multicaster) { ThrowIfChannelNotOpen = false };
			_rpcManager.Channel = _splitter.OpenChannel(ChannelIDs.GameSetupRpc);
			_launchChannel = _splitter.OpenChannel(ChannelIDs.GameLaunchFlow);
			_launchChannel.MessageReceived += OnLaunchDataReceived;
			_connections.ConnectionRemoved += OnConnectionRemoved;

			_chatBox = new ChatBox(new ChannelChatProvider(_splitter.OpenChannel(ChannelIDs.Chat), TransmitMode.Reliable, IsHost),
				new SimpleTextProvider(_playerName), false, true, ChatMessages) {
				PercentileRect = new Rect(0f, 0f, 100f, 100f)
			};
			_centerColumn.AddChild(_chatBox);

			var playerInfo = LobbyPlayerInfo.CreateLocal(_playerName);
			if (!_lobbyProvider.IsEnabled) {
				_lobbyProvider.Enable(LobbySubscriptions.None, playerInfo, IsHost ? CreateLobbyGameInfo() : null);
			} else {
				// Back from a match: the host's game manager still lists the game.
				_lobbyProvider.SetSubscriptions(LobbySubscriptions.None);
				_lobbyProvider.SetLocalLobbyPlayerInfo(playerInfo);
				RefreshLobbyGameInfo();
			}

			if (IsHost) {
				// Those who left during the match are gone, and everyone gets ready again.
				foreach (var player in _players.Where(p => !p.IsHostPlayer && !_connections.Contains(p.PlayerID)).ToList()) {
					RemovePlayer(player.PlayerID, PlayerLeaveCause.Left);
				}
				foreach (var player in _players) {
					player.IsReady = false;
				}
			} else {
				foreach (var player in _players.ToList()) {
					RemovePlayer(player.PlayerID, null);
				}
				_requestStateRpc(RpcReceivers.Server);
			}
			_readyBtn.IsSelected = false;
			_startBtn.SelfInputActive = false;
			_config?.OnPushed();
			_playersChanged = true;
		}

		/// <summary>
		/// Closes the channels to the other players, for the game that starts or for good.
		/// </summary>
		void Close() {
			if (!IsOpen) return;

			_connections.ConnectionRemoved -= OnConnectionRemoved;
			_launchChannel.MessageReceived -= OnLaunchDataReceived;
			_launchDataIn.Clear();
			_rpcManager.Channel = null;
			_splitter.Close();
			_splitter = null;
			_centerColumn.Children.Remove(_chatBox);
			_chatBox = null;
			// The host's game manager lists the game while it runs.
			if (_lobbyProvider.IsEnabled) {
				_lobbyProvider.DisableAndClear(true);
			}
		}

		/// <summary>
		/// Leaves the game for good: the host stops listing it and the players are left alone.
		/// The background stays usable, since the callers clone it for the next screen.
		/// </summary>
		public void Dispose() {
			if (_disposed) return;

			Close();
			_disposed = true;
			if (IsHost) {
				GameApp.Messenger.ConnectionRequested -= OnConnectionRequested;
			}
			_config?.Dispose();
			foreach (var button in _playersBox.GetChainedWidgets(true).OfType<ShipButton>()) {
				button.Dispose();
			}
		}

		/// <summary>
		/// Closes the connections to the other players and goes back to the lobby.
		/// </summary>
		void LeaveToLobby() {
			// A match played before this screen came back stops listing itself when it goes.
			PopPreviousGames();
			Dispose();
			_connections.CloseAllConnections(null);
			if (Director.ContainsState(this)) {
				Director.PopStatesUntil(this, true);
			}
			// The lobby screen was popped when this screen was pushed, so it is opened again.
			if (Settings.PreferLAN) {
				Director.PushState(new LanLobbyScreen(Background.Clone(), ChatMessages), PopTaskMode.None);
			} else {
				Director.PushState(new OnlineLobbyScreen(GameApp.VLanConnection, Background.Clone()), PopTaskMode.None);
			}
		}

		/// <summary>
		/// Pops the game of the match played before, which stays under this screen until the next
		/// match starts or the players leave.
		/// </summary>
		void PopPreviousGames() {
			foreach (var game in Director.States.OfType<GameRoot>().ToList()) {
				Director.PopState(game);
			}
		}

		#endregion

		/// <summary>
		/// Describes the game as the lobby lists it while it is set up. The game manager adds the
		/// time remaining once the game runs.
		/// </summary>
		public LobbyGameInfo CreateLobbyGameInfo() {
			var modeSettings = new List<(string, int)>();
			int? officialRuleset = null;
			_config?.GetModeSettingsForLobbyGameUpdate(modeSettings, out officialRuleset);
			return new LobbyGameInfo {
				GameName = _playerName,
				HostName = _playerName,
				CurPlayers = _players.Count,
				MaxPlayers = Math.Min(_config?.MaxPlayers ?? MPConfig.MaxPlayers, MPConfig.MaxPlayers),
				Mode = _modeID,
				OfficialRuleset = officialRuleset,
				ModeSettings = modeSettings,
				GameVersion = Versions.MPGameVersion,
				RulesHash = GameApp.Rules.RulesHash,
				Mods = new HashSet<ModData>(GameApp.Assets.LoadedMultiplayerMods),
				IsInProgress = !IsOpen,
				HasPassword = _password.Text.Length > 0,
			};
		}

		void RefreshLobbyGameInfo() {
			if (IsHost && IsOpen && _lobbyProvider.IsEnabled) {
				_lobbyProvider.SetLocalLobbyGameInfo(CreateLobbyGameInfo());
			}
		}

		/// <summary>
		/// Keeps the results of the match just played (null when the mode has none), shown on top of
		/// this screen when the players come back to it; they go when the next match starts.
		/// </summary>
		public void SetMatchResults(IAppState matchResults) {
			_matchResults = matchResults;
		}

		protected override void Update(Action updateParent) {
			if (_lobbyProvider.IsEnabled) {
				_lobbyProvider.Update();
			}
			var local = _players.FirstOrDefault(p => p.IsLocalPlayer);
			_readyBtn.SelfInputActive = local != null && _config != null && (local.IsReady || _config.CanPlayerReady(local));
			_startBtn.SelfInputActive = CanStart;
			if (_playersChanged) {
				_playersChanged = false;
				RefreshPlayers();
			}
		}

		/// <summary>
		/// Whether the host may start the game: the mode lets the host get ready, and every other
		/// player is ready.
		/// </summary>
		bool CanStart => _config != null && _players.All(p => p.IsHostPlayer ? _config.CanPlayerReady(p) : p.IsReady);

		/// <summary>
		/// Keeps the lobby polling while dialogs are pushed on top.
		/// </summary>
		protected override bool AlwaysUpdate() {
			return true;
		}

		#region Players

		SetupPlayer GetPlayer(MessengerID playerID) => _players.FirstOrDefault(p => p.PlayerID == playerID);

		void AddPlayer(SetupPlayer player) {
			_players.Add(player);
			player.TeamChanged += OnPlayerChanged;
			PlayerAdded?.Invoke(this, new MPModeConfigGui.PlayerEventArgs(player));
			_playersChanged = true;
			RefreshLobbyGameInfo();
		}

		/// <summary>
		/// Takes a player out of the game; the host tells everyone, and a cause is told in the chat.
		/// </summary>
		void RemovePlayer(MessengerID playerID, PlayerLeaveCause? cause) {
			var player = GetPlayer(playerID);
			if (player == null) return;
			_players.Remove(player);
			player.TeamChanged -= OnPlayerChanged;
			PlayerRemoved?.Invoke(this, new MPModeConfigGui.PlayerEventArgs(player));
			_playersChanged = true;
			if (cause is PlayerLeaveCause leaveCause) {
				ChatMessages.Add(new ChatRecord(StringTools.EscapeForXml(MPTools.GetPlayerLeaveMessage(player.Name, leaveCause)), App.Clock.Time));
				if (IsHost) {
					_removePlayerRpc(playerID, leaveCause, RpcReceivers.Clients);
				}
			}
			RefreshLobbyGameInfo();
		}

		void OnPlayerChanged(object sender, EventArgs e) {
			_playersChanged = true;
		}

		/// <summary>
		/// The host gives every player whose team the mode does not allow a new one, one after
		/// another, so the mode counts the teams already given.
		/// </summary>
		void AssignTeams(bool all) {
			if (!IsHost || _config == null) return;
			var players = _players.Where(p => all || !_config.IsCurrentTeamValid(p)).ToList();
			foreach (var player in players) {
				player.Team = TeamNone;
			}
			foreach (var player in players) {
				SetTeam(player, _config.GetNewPlayerTeam());
			}
		}

		/// <summary>
		/// The host changes a player's team and tells everyone; the player has to get ready again.
		/// </summary>
		void SetTeam(SetupPlayer player, int team) {
			player.Team = team;
			_setTeamRpc(player.PlayerID, team, RpcReceivers.Clients);
			SetReady(player, false);
		}

		void SetReady(SetupPlayer player, bool ready) {
			player.IsReady = ready;
			if (IsHost) {
				_setReadyRpc(player.PlayerID, ready, RpcReceivers.Clients);
			}
			if (player.IsLocalPlayer && _readyBtn.IsSelected != ready) {
				_settingReady = true;
				_readyBtn.IsSelected = ready;
				_settingReady = false;
			}
			_playersChanged = true;
		}

		/// <summary>
		/// The host sets a player's ships and tells everyone; the player has to get ready again.
		/// </summary>
		void SetShips(SetupPlayer player, List<MPShipInit> ships) {
			player.Ships = ships;
			SendLaunchData(LaunchData.Ships, writer => {
				App.BinarySerializer.Write(writer, player.PlayerID);
				App.BinarySerializer.Write(writer, ships);
			}, null);
			SetReady(player, false);
		}

		void KickPlayer(MessengerID playerID) {
			RemovePlayer(playerID, PlayerLeaveCause.Kicked);
			// The close message carries the reason, so the player kicked can tell why it left.
			using (var message = MessageData.Alloc(0)) {
				App.BinarySerializer.Write(message.GetWriter(true), BaseMPManager.GameEndReason.Kicked);
				_connections.CloseConnection(playerID, message);
			}
		}

		/// <summary>
		/// Rebuilds the player list: the players of each team under the team's name, each with its
		/// team, its readiness, the ships it brings and its remaining funds.
		/// </summary>
		void RefreshPlayers() {
			foreach (var button in _playersBox.GetChainedWidgets(true).OfType<ShipButton>()) {
				button.Dispose();
			}
			_playersBox.Children.Clear();
			if (_config == null) return;

			foreach (var team in _players.Select(p => p.Team).Distinct().OrderBy(t => t)) {
				_playersBox.Children.Add(new Label {
					Height = 30f,
					TextProvider = GetTeamName(team),
					TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, FontSize = 22 }
				});
				foreach (var player in _players.Where(p => p.Team == team)) {
					_playersBox.Children.Add(CreatePlayerRow(player));
				}
			}
		}

		ITextProvider GetTeamName(int team) => team == MPConfig.ObserverTeam ? Strings.KeyString("Multiplayer/Observer") : _config.GetTeamName(team);

		Widget CreatePlayerRow(SetupPlayer player) {
			var row = new LayoutBox {
				Height = 70f,
				NineSlice = { Flags = NineSliceFlags.None },
				DockedChildren = { WidgetPadding = new Vector2(5f) }
			};

			string name = StringTools.EscapeForXml(player.Name);
			if (player.IsHostPlayer) {
				name += " (" + StringTools.EscapeForXml(Strings.GetText("Multiplayer/Host")) + ")";
			}
			row.DockedChildren.Add(new Label {
				DockMode = DockMode.Left,
				Width = 150f,
				Text = name + "\n<s14>" + StringTools.EscapeForXml(Strings.GetText(player.IsReady || player.IsHostPlayer ? "GameSetupScreen/PlayerIsReady" : "GameSetupScreen/PlayerIsNotReady")) + "</s14>",
				TextRenderer = { XmlFormatting = true, HAlignment = Halfling.Graphics.Text.HAlignment.Left }
			});

			// The own team may be changed as the mode allows; the host may move anyone.
			var teamList = new DropList<ListItem> {
				DockMode = DockMode.Left,
				Width = 130f,
				Height = 32f,
				SelfInputActive = IsHost || player.IsLocalPlayer
			};
			teamList.StateDisabledTextRenderer.CopySettingsFrom(teamList.StateNormalTextRenderer);
			teamList.StateDisabledTextRenderer.SelfActive = false;
			for (int team = MPConfig.ObserverTeam; team < MPConfig.MaxTeams; team++) {
				if (team == player.Team || (_config.CanSeeTeam(team) && _config.CanPlayerJoinTeam(player, team, IsHost))) {
					var item = new ListItem { TextProvider = GetTeamName(team), UserData = team };
					teamList.ListBox.Children.Add(item);
					item.IsSelected = team == player.Team;
				}
			}
			teamList.ListBox.SelectionManager.WidgetSelected += (a, b) => OnTeamSelected(player, (int)b.Widget.UserData);
			row.DockedChildren.Add(teamList);

			if (IsHost && !player.IsHostPlayer) {
				var kickBtn = new Button(WidgetRules.Instance.BadButton) {
					DockMode = DockMode.Right,
					AutoSize = { AutoWidthMode = AutoSizeMode.Enable, WidthPadding = 10f },
					TextProvider = Strings.KeyString("GameSetupScreen/KickPlayer")
				};
				kickBtn.Clicked += (a, b) => KickPlayer(player.PlayerID);
				row.DockedChildren.Add(kickBtn);
			}

			int maxShips = _config.GetMaxShipsForPlayer(player);
			if (maxShips > 0) {
				bool canAssign = _config.CanAssignPlayerShips(player);
				bool canSee = _config.CanSeePlayerShips(player);
				for (int i = 0; i < maxShips; i++) {
					var shipButton = new ShipButton(ShipButton.ChangeStyle.LeftClick, true) { DockMode = DockMode.Left, ShipInputActive = canAssign };
					if (i < player.Ships.Count && canSee) {
						shipButton.SetHasShip(player.Ships[i]);
					} else if (i == player.Ships.Count && canAssign) {
						shipButton.SetEmptyAddable();
					}
					int shipIndex = i;
					shipButton.AddOrChangeClicked += (a, b) => PickShip(player, shipIndex);
					shipButton.RemoveClicked += (a, b) => RemoveShip(player, shipIndex);
					row.DockedChildren.Add(shipButton);
				}
				row.AddChild(new Label {
					AnchorRect = AnchorPresets.Fill,
					Text = _config.GetPlayerRemainingFundsText(player, out var fundsTip),
					ToolTips = { TextProvider = fundsTip },
					TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left }
				});
			}
			return row;
		}

		void OnTeamSelected(SetupPlayer player, int team) {
			if (team == player.Team) return;
			if (IsHost) {
				SetTeam(player, team);
			} else {
				_setTeamRpc(player.PlayerID, team, RpcReceivers.Server);
			}
		}

		void OnReadyChanged(object sender, EventArgs e) {
			_readyBtn.TextProvider = Strings.KeyString(_readyBtn.IsSelected ? "GameSetupScreen/CancelReady" : "GameSetupScreen/Ready");
			var local = _players.FirstOrDefault(p => p.IsLocalPlayer);
			if (_settingReady || local == null) return;
			_setReadyRpc(local.PlayerID, _readyBtn.IsSelected, RpcReceivers.Server);
		}

		/// <summary>
		/// Lets the local player choose a ship from the library for a player's slot, within the
		/// player's funds, and asks the host to set it.
		/// </summary>
		async void PickShip(SetupPlayer player, int shipIndex) {
			int funds = _config.GetPlayerRemainingFunds(player);
			if (shipIndex < player.Ships.Count) {
				funds += player.Ships[shipIndex].ShipCost;
			}
			var valueRange = _config.GetShipValueRange(player, shipIndex);
			string filename = await ShipLibraryDialog.Show(ShipDialogMode.Buy, null, valueRange.Min, Math.Min(funds, valueRange.Max));
			if (filename == null || !_players.Contains(player)) return;

			using Ship ship = await Task.Run(() => Ship.TryLoad(filename, showErrorDialog: true, playerIndex: 0));
			if (ship == null || _config == null) return;
			if (!_config.IsShipLegal(player, shipIndex, ship)) {
				OneButtonDialog.Show(Strings.GetText("GameSetupScreen/InvalidShip"));
				return;
			}
			var shipInit = await Task.Run(() => {
				using var shipData = new MemoryStream();
				ship.SaveDesign(shipData);
				using var texture = TextureData.LoadFrom(filename);
				using var iconData = new MemoryStream();
				// The icon is shrunk to fit within 64 by 64, the size of a ship button.
				texture.Resize(64, 64, ResizeMode.Max);
				texture.SaveTo(iconData, ImageFileFormat.Png);
				return new MPShipInit(shipData.ToArray(), iconData.ToArray(), ship.Metadata.ShipName, ship.TotalBlueprintCost);
			});
			var ships = new List<MPShipInit>(player.Ships);
			if (shipIndex < ships.Count) {
				ships[shipIndex] = shipInit;
			} else {
				ships.Add(shipInit);
			}
			RequestShips(player, ships);
		}

		void RemoveShip(SetupPlayer player, int shipIndex) {
			if (shipIndex >= player.Ships.Count) return;
			var ships = new List<MPShipInit>(player.Ships);
			ships.RemoveAt(shipIndex);
			RequestShips(player, ships);
		}

		void RequestShips(SetupPlayer player, List<MPShipInit> ships) {
			if (IsHost) {
				ApplyShips(player, player, ships);
			} else {
				SendLaunchData(LaunchData.Ships, writer => {
					App.BinarySerializer.Write(writer, player.PlayerID);
					App.BinarySerializer.Write(writer, ships);
				}, null);
			}
		}

		/// <summary>
		/// The host sets the ships a player asks for, if the mode lets it assign them and they fit
		/// the slots; the cost of each is read from its design, not taken from the sender.
		/// </summary>
		void ApplyShips(SetupPlayer from, SetupPlayer player, List<MPShipInit> ships) {
			if (!_config.CanPlayerAssignShips(from, player) || ships.Count > _config.GetMaxShipsForPlayer(player)) {
				return;
			}
			var checkedShips = ships.Select(s => {
				using var stream = new MemoryStream(s.ShipData);
				Ship.LoadMetrics(stream, out _, null, null, out int cost, out _, out _, out _);
				return new MPShipInit(s.ShipData, s.IconData, s.ShipName, cost);
			}).ToList();
			SetShips(player, checkedShips);
		}

		#endregion

		#region Mode

		void OnModeSelected(object sender, WidgetEventArgs e) {
			if (IsHost && (string)e.Widget.UserData != _modeID) {
				SetMode((string)e.Widget.UserData);
			}
		}

		/// <summary>
		/// Shows the config GUI of a mode. On the host the clients are told first, so their config
		/// GUI takes the settings the new one sends; the teams are given again and the ships
		/// cleared, since they were chosen for the other mode.
		/// </summary>
		void SetMode(string modeID) {
			if (IsHost) {
				_setModeRpc(modeID, RpcReceivers.Clients);
			} else if (modeID == _modeID) {
				return;
			}
			_config?.Dispose();
			_configBox.Children.Clear();

			_modeID = modeID;
			var item = _modeList.ListBox.Children.First(c => (string)c.UserData == modeID);
			if (!item.IsSelected) {
				item.IsSelected = true;
			}
			_config = (MPModeConfigGui)Activator.CreateInstance(MPModes.ModesByID[modeID].ConfigGuiType, this);
			_configBox.AddChild(_config);
			_config.ReadySettingChanged += OnReadySettingChanged;
			_config.InfoPanelSettingChanged += (a, b) => RefreshLobbyGameInfo();
			_config.MaxPlayersChanged += (a, b) => { RefreshLobbyGameInfo(); AssignTeams(false); };
			_config.TeamsChanged += (a, b) => { AssignTeams(false); _playersChanged = true; };
			_config.MaxShipsChanged += OnMaxShipsChanged;
			_config.PlayerFundsChanged += OnPlayerChanged;
			_config.ShipValueRangeChanged += OnPlayerChanged;
			_config.ShipAssignabilityChanged += OnPlayerChanged;
			_config.ShipPreviewChanged += OnPlayerChanged;
			_config.TeamJoinabilityChanged += OnPlayerChanged;
			_config.ShipLegalityChanged += OnPlayerChanged;
			_config.OnPushed();

			if (IsHost) {
				AssignTeams(true);
				foreach (var player in _players.Where(p => p.Ships.Count > 0)) {
					SetShips(player, new List<MPShipInit>());
				}
				RefreshLobbyGameInfo();
			}
			_playersChanged = true;
		}

		/// <summary>
		/// A setting the players got ready for changed: nobody is ready any more.
		/// </summary>
		void OnReadySettingChanged(object sender, EventArgs e) {
			if (!IsHost) return;
			foreach (var player in _players.Where(p => p.IsReady)) {
				SetReady(player, false);
			}
		}

		void OnMaxShipsChanged(object sender, EventArgs e) {
			if (IsHost) {
				foreach (var player in _players) {
					int max = _config.GetMaxShipsForPlayer(player);
					if (player.Ships.Count > max) {
						SetShips(player, player.Ships.Take(max).ToList());
					}
				}
			}
			_playersChanged = true;
		}

		#endregion

		#region Start

		/// <summary>
		/// The host starts the game: the mode makes the game's init from the players, every client
		/// is sent it, and each machine makes the same game from it.
		/// </summary>
		void OnStartClicked(object sender, EventArgs e) {
			if (!CanStart || !_config.ValidateGameLaunch()) return;

			var players = _players.Select(p => {
				var init = new MPPlayerInit(p.PlayerID, p.MachineID, p.Name, p.Team, true, p.IsHostPlayer, false, null);
				init.Ships.AddRange(p.Ships);
				return init;
			}).ToList();
			GameInit gameInit = _config.CreateMPGameInit(players, CryptoRand.Instance.UInt64());
			var setupInfo = new MPNetworkSetupInfo(_connections, players, gameInit.HasTeams);
			SendLaunchData(LaunchData.Start, writer => {
				App.BinarySerializer.Write(writer, gameInit, typeof(GameInit));
				App.BinarySerializer.Write(writer, setupInfo);
			}, null);
			StartGame(gameInit, setupInfo);
		}

		/// <summary>
		/// Makes the game from its init, under the host's or a client's game manager, and shows it
		/// in place of this screen.
		/// </summary>
		void StartGame(GameInit gameInit, MPNetworkSetupInfo setupInfo) {
			if (gameInit is MPGameInit mpInit) {
				mpInit.LocalPlayerIndex = mpInit.Players.FindIndex(p => p.PlayerID == GameApp.Messenger.UniqueID);
			}
			// The game managers need the game's mode, so the game is made under a stand-in first.
			GameRoot game = gameInit.CreateGame(g => new MPTempSetupManager(g, IsHost));
			game.NetManager = IsHost
				? new MPHostManager(this, _lobbyProvider, game, _connections, gameInit as MPGameInit, setupInfo, false)
				: new MPClientManager(this, game, _connections, gameInit as MPGameInit, setupInfo, false);

			PopPreviousGames();
			if (_matchResults != null && Director.ContainsState(_matchResults)) {
				Director.PopState(_matchResults);
			}
			_matchResults = null;
			Director.PopStatesUntil(this, true);
			Director.PushState(game);
			// The game was made in this frame, which is not counted as time played.
			GameApp.Clock.ResetThisFrameElapsedTime();
		}

		#endregion

		#region Network

		/// <summary>
		/// The host decides on a player who asks to join: the same game version, rules and mods, not
		/// banned, the game being set up (not running), the password, and room for one more.
		/// </summary>
		void OnConnectionRequested(object sender, ConnectionRequestedEventArgs e) {
			GameJoinRequestMessage request;
			try {
				request = App.BinarySerializer.Read<GameJoinRequestMessage>(e.Message.Data.GetReader());
			} catch (Exception) {
				Deny(e, GameJoinDenyReason.VersionIncompatible);
				return;
			}

			GameJoinDenyReason? reason = null;
			if (request.GameVersion != Versions.MPGameVersion) reason = GameJoinDenyReason.VersionIncompatible;
			else if (request.RulesHash != GameApp.Rules.RulesHash) reason = GameJoinDenyReason.DataIncompatible;
			else if (!request.Mods.SetEquals(GameApp.Assets.LoadedMultiplayerMods)) reason = GameJoinDenyReason.ModsIncompatible;
			else if (Settings.BannedPlayers.Contains(request.MachineID)) reason = GameJoinDenyReason.Banned;
			else if (!IsOpen || _disposed) reason = GameJoinDenyReason.GameClosed;
			else if (request.Password != _password.Text) reason = GameJoinDenyReason.IncorrectPassword;
			else if (_players.Count >= Math.Min(_config?.MaxPlayers ?? MPConfig.MaxPlayers, MPConfig.MaxPlayers)) reason = GameJoinDenyReason.GameFull;
			if (reason is GameJoinDenyReason denyReason) {
				Deny(e, denyReason);
				return;
			}

			e.Accept();
			_connections.Add(e.Connection);
			var player = new SetupPlayer(this, e.Connection.TargetID, request.MachineID, request.PlayerName, false, _config?.GetNewPlayerTeam() ?? 0);
			AddPlayer(player);
			_addPlayerRpc(player.PlayerID, player.MachineID, player.Name, false, player.Team, false, RpcReceivers.Clients);
		}

		/// <summary>
		/// Refuses a join with the reason and this game's version, which the player is shown.
		/// </summary>
		static void Deny(ConnectionRequestedEventArgs e, GameJoinDenyReason reason) {
			using var message = MessageData.Alloc(0);
			var writer = message.GetWriter(true);
			App.BinarySerializer.Write(writer, reason);
			writer.Write(Versions.MPGameVersion);
			e.Deny(message);
		}

		void OnConnectionRemoved(object sender, ConnectionClosedEventArgs<RemoteConnection> e) {
			if (IsHost) {
				var cause = e.Cause == DisconnectionCause.ConnectionFailure ? PlayerLeaveCause.Disconnected : PlayerLeaveCause.Left;
				RemovePlayer(e.Connection.TargetID, cause);
				return;
			}

			// The host closed the game or kicked this player, or the connection failed.
			BaseMPManager.GameEndReason reason = e.Cause switch {
				DisconnectionCause.MessageSent => App.BinarySerializer.Read<BaseMPManager.GameEndReason>(e.Message.Data.GetReader()),
				DisconnectionCause.ConnectionFailure => BaseMPManager.GameEndReason.ConnectionLost,
				_ => BaseMPManager.GameEndReason.Deliberate,
			};
			LeaveToLobby();
			OneButtonDialog.Show(Strings.GetText("Multiplayer/GameEndReason/" + reason));
		}

		/// <summary>
		/// Sends what may not fit one message over the launch flow, in pieces: each carries whether
		/// it is the last, then its bytes. The messages of one stream arrive in order.
		/// </summary>
		void SendLaunchData(LaunchData kind, Action<BinaryWriter> write, MessengerID? to) {
			byte[] bytes;
			using (var stream = new MemoryStream()) {
				var writer = new BinaryWriter(stream);
				writer.Write((byte)kind);
				write(writer);
				bytes = stream.ToArray();
			}
			int pieceLength = _launchChannel.GetIdealMessageLength(TransmitMode.Reliable) - 1;
			for (int offset = 0; ; offset += pieceLength) {
				int count = Math.Min(pieceLength, bytes.Length - offset);
				bool last = offset + count == bytes.Length;
				using (var message = MessageData.Alloc(0)) {
					var writer = message.GetWriter(true);
					writer.Write(last);
					writer.Write(bytes, offset, count);
					if (IsHost) {
						_launchChannel.SendMessage(message, TransmitMode.Reliable, 0, id => to == null || id == to);
					} else {
						_launchChannel.SendMessage(message, TransmitMode.Reliable);
					}
				}
				if (last) break;
			}
		}

		void OnLaunchDataReceived(object sender, MessageReceivedEventArgs e) {
			var senderID = e.Message.SenderID.Value;
			var reader = e.Message.Data.GetReader(true);
			bool last = reader.ReadBoolean();
			if (!_launchDataIn.TryGetValue(senderID, out var data)) {
				_launchDataIn.Add(senderID, data = new MemoryStream());
			}
			reader.BaseStream.CopyTo(data);
			if (!last) return;

			_launchDataIn.Remove(senderID);
			data.Position = 0;
			var dataReader = new BinaryReader(data);
			switch ((LaunchData)dataReader.ReadByte()) {
				case LaunchData.Ships: {
					var player = GetPlayer(App.BinarySerializer.Read<MessengerID>(dataReader));
					var ships = App.BinarySerializer.Read<List<MPShipInit>>(dataReader);
					if (player == null) break;
					if (IsHost) {
						var from = GetPlayer(senderID);
						if (from != null) ApplyShips(from, player, ships);
					} else {
						player.Ships = ships;
						_playersChanged = true;
					}
					break;
				}
				case LaunchData.Start when !IsHost: {
					var gameInit = App.BinarySerializer.Read<GameInit>(dataReader);
					var setupInfo = App.BinarySerializer.Read<MPNetworkSetupInfo>(dataReader);
					StartGame(gameInit, setupInfo);
					break;
				}
			}
		}

		/// <summary>
		/// Tells a client about a player (all of them on the host's word), or adds it anew.
		/// </summary>
		[Rpc(Accessibility = RpcAccessibility.FromHostOnly)]
		void AddPlayerRpc(MessengerID playerID, MachineID machineID, string name, bool isHost, int team, bool ready) {
			var player = GetPlayer(playerID);
			if (player == null) {
				AddPlayer(player = new SetupPlayer(this, playerID, machineID, TextUtils.SanitizePlayerName(name), isHost, team));
			}
			player.Team = team;
			SetReady(player, ready);
		}

		[Rpc(Accessibility = RpcAccessibility.FromHostOnly)]
		void RemovePlayerRpc(MessengerID playerID, PlayerLeaveCause cause) {
			RemovePlayer(playerID, cause);
		}

		/// <summary>
		/// On the host, a player asks for a team: for its own, as the mode allows. On a client, the
		/// host set it.
		/// </summary>
		[Rpc]
		void SetTeamRpc(MessengerID playerID, int team, RpcInfo info) {
			var player = GetPlayer(playerID);
			if (player == null || _config == null) return;
			if (!IsHost) {
				player.Team = team;
			} else if (info.SenderID == playerID && _config.CanSeeTeam(team) && _config.CanPlayerJoinTeam(player, team, false)) {
				SetTeam(player, team);
			}
		}

		/// <summary>
		/// On the host, a player says it is ready (if the mode lets it) or not. On a client, the host
		/// told it.
		/// </summary>
		[Rpc]
		void SetReadyRpc(MessengerID playerID, bool ready, RpcInfo info) {
			var player = GetPlayer(playerID);
			if (player == null || _config == null) return;
			if (!IsHost) {
				SetReady(player, ready);
			} else if (info.SenderID == playerID) {
				SetReady(player, ready && _config.CanPlayerReady(player));
			}
		}

		[Rpc(Accessibility = RpcAccessibility.FromHostOnly)]
		void SetModeRpc(string modeID) {
			SetMode(modeID);
		}

		/// <summary>
		/// A client's screen opened: the host sends it the whole state of the game being set up.
		/// </summary>
		[Rpc(Accessibility = RpcAccessibility.AllowFromClient)]
		void RequestStateRpc(RpcInfo info) {
			if (!IsHost || GetPlayer(info.SenderID) == null) return;
			var to = RpcReceivers.Single(info.SenderID);
			foreach (var player in _players) {
				_addPlayerRpc(player.PlayerID, player.MachineID, player.Name, player.IsHostPlayer, player.Team, player.IsReady, to);
			}
			_setModeRpc(_modeID, to);
			_config.SendInitialGameState(info.SenderID);
			foreach (var player in _players.Where(p => p.Ships.Count > 0)) {
				SendLaunchData(LaunchData.Ships, writer => {
					App.BinarySerializer.Write(writer, player.PlayerID);
					App.BinarySerializer.Write(writer, player.Ships);
				}, info.SenderID);
			}
		}

		#endregion
	}
}
