using System;
using System.Collections.Generic;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Network;

namespace Garvetix.Gui.Multiplayer {
	/// <summary>
	/// The screen where a multiplayer game is set up before it starts, and where its players come
	/// back to between matches. The host opens it with no connection and lists its game in the lobby;
	/// a client opens it with its connection to the host. The chat started in the lobby carries on
	/// here and into the game.
	/// </summary>
	/// <remarks>
	/// Unfinished: the player slots, the choice of mode with its config GUI and the start of the game
	/// (which hands this screen to an MPHostManager or MPClientManager) are not written yet, so for now
	/// the screen offers the chat and the way back to the lobby.
	/// </remarks>
	class GameSetupScreen : GuiRoot, IDisposable {
		readonly RemoteConnection _hostConnection;
		readonly ILobbyProvider _lobbyProvider;
		readonly string _playerName;
		readonly ChatBox _chatBox;
		IAppState _matchResults;
		bool _disposed;

		public MenuBackground Background { get; }

		/// <summary>
		/// The chat records shared by the lobby, this screen and the game's chat box.
		/// </summary>
		public ListDataSource<ChatRecord> ChatMessages => _chatBox.Messages;

		/// <summary>
		/// Whether the local player hosts the game (the screen was opened without a connection to a
		/// host).
		/// </summary>
		public bool IsHost => _hostConnection == null;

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
			backButton.Clicked += OnBackClicked;

			var centerColumn = new LayoutBox {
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
			layout.AddChild(centerColumn);

			_chatBox = new ChatBox(_lobbyProvider.Chat, new SimpleTextProvider(_playerName), false, true, chatMessages) {
				PercentileRect = new Rect(0f, 0f, 100f, 100f)
			};
			centerColumn.AddChild(_chatBox);

			// The lobby screen disabled the provider when it was popped; here only the chat is
			// followed, and the host lists its game.
			_lobbyProvider.Enable(LobbySubscriptions.Chat, LobbyPlayerInfo.CreateLocal(_playerName),
				IsHost ? CreateLobbyGameInfo() : null);
		}

		/// <summary>
		/// Describes the game as the lobby lists it while it is set up. The game manager adds the
		/// time remaining once the game runs.
		/// </summary>
		public LobbyGameInfo CreateLobbyGameInfo() {
			return new LobbyGameInfo {
				GameName = _playerName,
				HostName = _playerName,
				CurPlayers = 1,
				MaxPlayers = MPConfig.MaxPlayers,
				ModeSettings = new List<(string, int)>(),
				GameVersion = Versions.MPGameVersion,
				RulesHash = GameApp.Rules.RulesHash,
				Mods = new HashSet<ModData>(GameApp.Assets.LoadedMultiplayerMods),
				IsInProgress = _matchResults != null,
			};
		}

		/// <summary>
		/// Keeps the results of the match just played (null when the mode has none), shown on top of
		/// this screen when the players come back to it.
		/// </summary>
		public void SetMatchResults(IAppState matchResults) {
			_matchResults = matchResults;
		}

		protected override void Update(Action updateParent) {
			if (_lobbyProvider.IsEnabled) {
				_lobbyProvider.Update();
			}
		}

		/// <summary>
		/// Keeps the lobby polling while dialogs are pushed on top.
		/// </summary>
		protected override bool AlwaysUpdate() {
			return true;
		}

		void OnBackClicked(object sender, EventArgs e) {
			Dispose();
			Director.PopState(this);
			// The lobby screen was popped when this screen was pushed, so it is opened again.
			if (Settings.PreferLAN) {
				Director.PushState(new LanLobbyScreen(Background.Clone(), ChatMessages), PopTaskMode.None);
			}
			else {
				Director.PushState(new OnlineLobbyScreen(GameApp.VLanConnection, Background.Clone()), PopTaskMode.None);
			}
		}

		/// <summary>
		/// Leaves the game for good: the host stops listing it and a client closes its connection to
		/// the host. The background stays usable, since the callers clone it for the next screen.
		/// </summary>
		public void Dispose() {
			if (_disposed) return;
			_disposed = true;

			_lobbyProvider.DisableAndClear(true);
			_hostConnection?.Close();
		}
	}
}
