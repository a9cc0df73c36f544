/*
 * Builds the multiplayer lobby in two stages. The constructor lays out the fixed frame: a back
 * button, an Online/LAN tab pair, settings and mods buttons, and an empty center column. A
 * subclass then calls OnConnected with a lobby provider, which adds the name field, game list,
 * player list and chat, and enables the provider's subscriptions. Update polls the provider while
 * it is enabled, and Popped disables and clears it. Hosting or a successful join replaces this
 * screen with a GameSetupScreen that receives the same provider and chat messages.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Garvetix.Game.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Gui.Multiplayer {
	abstract class LobbyScreen : GuiRoot {
		/// <summary>
		/// Stays null until OnConnected runs, which is why Update and Popped use null-conditional
		/// access.
		/// </summary>
		ILobbyProvider _lobbyProvider;
		protected readonly LayoutBox _topBox;
		protected readonly LayoutBox _centerColumn;
		protected readonly LayoutBox _topRowBox;
		GameListBox _gamesBox;
		PlayerListBox _playersBox;
		ChatBox _chatBox;
		TextEditField _playerName;
		
		public MenuBackground Background { get; }

		/// <summary>
		/// isLan decides which tab is drawn selected with the highlighted style. Only the other,
		/// unselected tab gets a click handler that swaps this screen for the opposite lobby type.
		/// </summary>
		protected LobbyScreen(MenuBackground background, bool isLan) {
			if (background == null) throw new ArgumentNullException(nameof(background));

			AutoClear = false;

			Background = background;
			AddChild(Background);

			var toolTipLabel = new ToolTipLabel();
			AddDropTarget(toolTipLabel);
			ToolTipDisplay = toolTipLabel;

			var layout = new LayoutBox {
				AnchorRect = AnchorPresets.Fill,
				NineSlice = {
					Flags = NineSliceFlags.None
				}
			};
			AddChild(layout);

			_topBox = new LayoutBox(WidgetRules.Instance.MainMenuBox) {
				DockMode = DockMode.Top,
				Height = 50f,
				AnchorRect = AnchorPresets.TopStretch,
				NineSlice = { Flags = NineSliceFlags.Left | NineSliceFlags.Right },
			};
			layout.DockedChildren.Add(_topBox);

			var backButton = new Button(WidgetRules.Instance.MainMenuButton) {
				Hotkey = Inputs.General.Cancel,
				AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFit },
				DockMode = DockMode.None,
				TextProvider = Strings.KeyString("Misc/MenuBack")
			};
			_topBox.DockedChildren.Add(backButton);
			backButton.Clicked += OnBackClicked;
			
			var innerTopLayout = new LayoutBox {
				NineSlice = { Flags = NineSliceFlags.None },
				AnchorRect = new Rect(0.5f, 0f, 0f, 1f),
				AutoSize = {
					AutoWidthMode = AutoSizeMode.ExpandToFit,
					Anchor = new Vector2(0.5f, 0f)
				},
				Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight }
			};
			// The inner layout is inserted into the component list just ahead of DockedChildren
			// instead of being docked. Its 0.5 horizontal anchor and auto-size anchor keep the tab
			// pair centered as it widens.
			_topBox.Components.Insert(_topBox.Components.IndexOf(_topBox.DockedChildren), new WidgetSingleChild<LayoutBox>(_topBox, innerTopLayout));
			
			var onlineButton = new ListItem();
			onlineButton.CopySettingsFrom(isLan ? WidgetRules.Instance.MainMenuButton : WidgetRules.Instance.NewGameButton);
			if (!isLan) {
				onlineButton.SelectedNineSlice.CopySettingsFrom(WidgetRules.Instance.GoodButton.StateNormalNineSlice);
			}
			// The selected tab draws only its top edge and uses the pressed text style. The same
			// settings are applied to the LAN tab below.
			onlineButton.SelectedNineSlice.Flags = NineSliceFlags.Top;
			onlineButton.SelectedTextRenderer.CopySettingsFrom(onlineButton.StatePressedTextRenderer);
			onlineButton.AutoSize.AutoWidthMode = AutoSizeMode.ExpandToFit;
			onlineButton.TextProvider = Strings.KeyString("LobbyScreen/Online");
			onlineButton.IsSelected = !isLan;
			innerTopLayout.AddChild(onlineButton);
			if (isLan) {
				// Pops this screen, pushes an OnlineLobbyScreen with a cloned background, and
				// records that online mode is preferred.
				onlineButton.Clicked += (a, b) => {
					Director.PopState(this);
					Director.PushState(new OnlineLobbyScreen(null, Background.Clone(), null), PopTaskMode.None);
					Settings.PreferLAN = false;
				};
			}

			var lanButton = new ListItem();
			lanButton.CopySettingsFrom(isLan ? WidgetRules.Instance.NewGameButton : WidgetRules.Instance.MainMenuButton);
			if (isLan) {
				lanButton.SelectedNineSlice.CopySettingsFrom(WidgetRules.Instance.GoodButton.StateNormalNineSlice);
			}
			lanButton.SelectedNineSlice.Flags = NineSliceFlags.Top;
			lanButton.SelectedTextRenderer.CopySettingsFrom(lanButton.StatePressedTextRenderer);
			lanButton.AutoSize.AutoWidthMode = AutoSizeMode.ExpandToFit;
			lanButton.TextProvider = Strings.KeyString("LobbyScreen/LAN");
			lanButton.IsSelected = isLan;
			innerTopLayout.AddChild(lanButton);
			if (!isLan) {
				lanButton.Clicked += (a, b) => {
					Director.PopState(this);
					Director.PushState(new LanLobbyScreen(Background.Clone()), PopTaskMode.None);
					Settings.PreferLAN = true;
				};
			}


			var bottomBox = new LayoutBox(WidgetRules.Instance.MainMenuBox) {
				DockMode = DockMode.Bottom,
				Height = 40f,
				NineSlice = { Flags = NineSliceFlags.Left | NineSliceFlags.Right | NineSliceFlags.Bottom },
			};
			layout.DockedChildren.Add(bottomBox);

			var settingsButton = new Button(WidgetRules.Instance.MainMenuButton) {
				DockMode = DockMode.None,
				AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFit },
				TextProvider = Strings.KeyString("TitleScreen/Settings")
			};
			settingsButton.Clicked += OnSettingsClicked;
			bottomBox.DockedChildren.Add(settingsButton);

			var modsButton = new Button(WidgetRules.Instance.MainMenuButton) {
				DockMode = DockMode.None,
				AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFit },
				TextProvider = Strings.KeyString("TitleScreen/Mods"),
				StateNormalTextRenderer = {
					FontSize = 18
				},
				StateHighlightedTextRenderer = {
					FontSize = 18
				},
				StatePressedTextRenderer = {
					FontSize = 18
				},
				StateDisabledTextRenderer = {
					FontSize = 18
				},
			};
			modsButton.Clicked += OnModsClicked;
			bottomBox.DockedChildren.Add(modsButton);

			// Anchored at the horizontal midpoint with Left -502 and Right 502, so the column is
			// 1004 units wide and centered.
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
			
			// Receives the player-name controls in OnConnected.
			_topRowBox = new LayoutBox {
				DockMode = DockMode.Top,
				Height = 36f,
				NineSlice = { Flags = NineSliceFlags.None }
			};
			_centerColumn.DockedChildren.Add(_topRowBox);
		}

		/// <summary>
		/// Each call adds a fresh set of widgets and enables the provider, so it belongs once per
		/// screen; the LAN screen calls it from its constructor. chatMessages may be null and is
		/// passed to ChatBox unchanged.
		/// </summary>
		protected void OnConnected(ILobbyProvider lobbyProvider, ListDataSource<ChatRecord> chatMessages) {
			if (lobbyProvider == null) throw new ArgumentNullException(nameof(lobbyProvider));
			
			_lobbyProvider = lobbyProvider;

			var directConnectButton = new Button(WidgetRules.Instance.MainMenuButton) {
				AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFit },
				DockMode = DockMode.Right,
				TextProvider = Strings.KeyString("LobbyScreen/DirectConnect"),
				ToolTips = {
					TextProvider = Strings.KeyString("LobbyScreen/DirectConnectTip")
				}
			};
			_topBox.DockedChildren.Add(directConnectButton);
			directConnectButton.Clicked += OnDirectConnectClicked;

			var playerNameLayout = new LayoutBox {
				DockMode = DockMode.None,
				PercentileWidth = 50f,
				Right = -10f,
				NineSlice = { Flags = NineSliceFlags.None }
			};
			_topRowBox.DockedChildren.Add(playerNameLayout);
			
			var playerNameLabel = new Label {
				TextProvider = Strings.KeyString("LobbyScreen/PlayerName"),
				DockMode = DockMode.None,
				AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFit },
				TextRenderer = {
					FontSize = 24,
					Font = WidgetRules.Instance.ShadowFont
				}
			};
			playerNameLayout.DockedChildren.Add(playerNameLabel);

			// The saved name is sanitized on load and limited to 20 characters.
			_playerName = new TextEditField(TextEditField.Style.Normal) { 
				MaxTextLength = 20,
				PercentileRect = new Rect(0f, 0f, 100f, 100f),
				Text = TextUtils.SanitizePlayerName(Settings.PlayerName),
				StateEnabledTextRenderer = { FontSize = 24 },
				StateDisabledTextRenderer = { FontSize = 24 }
			};
			// The name is committed only when the field loses focus, not on each keystroke.
			_playerName.FocusController.Defocused += OnPlayerNameChanged;
			playerNameLayout.AddChild(_playerName);
			_playerName.BeforeInputWhileFocused(
				(a, b) => {
					// Clears the global input filter just long enough to read Confirm while the
					// field has focus, then restores it. Releasing focus fires Defocused, which
					// commits the name.
					IInputFilter filter = App.Input.InputFilter;
					App.Input.InputFilter = null;
					var confirmButton = Inputs.General.Confirm.WasPressed;
					App.Input.InputFilter = filter;

					if (confirmButton) {
						_playerName.FocusController.RelinquishFocus();
					}
				}
			);

			// The games list takes the top half of the column. The player list, docked next, is
			// 25% wide, and the chat fills the remainder.
			_gamesBox = new GameListBox(_lobbyProvider) {
				DockMode = DockMode.Top,
				PercentileHeight = 50,
			};
			_gamesBox.JoinGameClicked += OnJoinGameClicked;
			_gamesBox.HostGameClicked += OnHostClicked;
			_centerColumn.DockedChildren.Add(_gamesBox);

			_playersBox = new PlayerListBox(_lobbyProvider.Players, true) {
				DockMode = DockMode.None,
				PercentileWidth = 25f
			};
			_centerColumn.DockedChildren.Add(_playersBox);

			_chatBox = new ChatBox(_lobbyProvider.Chat, _playerName, false, true, chatMessages) {
				PercentileRect = new Rect(0f, 0f, 100f, 100f)
			};
			_centerColumn.AddChild(_chatBox);
			
			// Enabled last, after every widget bound to Players and Chat exists, using the name
			// currently shown in the field.
			_lobbyProvider.Enable(
				LobbySubscriptions.Games | LobbySubscriptions.Players | LobbySubscriptions.Chat,
				LobbyPlayerInfo.CreateLocal(_playerName.Text));
		}

		protected override void Update(Action updateParent) {
			// False before OnConnected has set a provider, so nothing is polled then.
			if (_lobbyProvider?.IsEnabled ?? false) {
				_lobbyProvider.Update();
			}
		}
		
		void OnBackClicked(object sender, EventArgs e) {
			Director.PopState(this);
		}

		/// <summary>
		/// The validator rejects empty input, and a null result means the dialog was cancelled. The
		/// address is saved before parsing, so even an unparsable entry prefills the next prompt.
		/// Parse failures are shown as a dialog.
		/// </summary>
		async void OnDirectConnectClicked(object sender, EventArgs e) {
			string addressStr = await TwoButtonTextEntryDialog.Show(
				Strings.GetText("LobbyScreen/DirectConnectMsg"), 
				Settings.DefaultMPJoinHostname ?? "",
				validator: s => s.Length > 0);
			if (addressStr == null) return;
			
			Settings.DefaultMPJoinHostname = addressStr;

			IPEndPoint endPoint;
			try {
				// 35862 is passed as the port argument for the parse.
				endPoint = GameApp.Messenger.ParseIPEndPoint(addressStr, 35862);
			} catch (Exception ex) {
				OneButtonDialog.Show(ex.Message, null);
				return;
			}
			// Direct joins use sameServer false and do not ask for a password up front; an
			// IncorrectPassword denial retries with a prompt.
			JoinGame(endPoint, null, false, false);
		}

		protected override void Popped() {
			_lobbyProvider?.DisableAndClear(true);
		}

		/// <summary>
		/// Called just before this screen is popped for a game setup that keeps the lobby provider:
		/// on hosting, and on a successful join with sameServer.
		/// </summary>
		protected virtual void OnTransitioningSameServer() { }

		protected override bool AlwaysUpdate() {
			return true;
		}

		void OnPlayerNameChanged(object sender, EventArgs eventArgs) {
			// The sanitized name is written back to the field, persisted, and pushed to the
			// provider so other players see it.
			_playerName.Text = TextUtils.SanitizePlayerName(_playerName.Text);
			
			Settings.PlayerName = _playerName.Text;
			_lobbyProvider.SetLocalLobbyPlayerInfo(LobbyPlayerInfo.CreateLocal(_playerName.Text));
		}

		void OnHostClicked() {
			OnTransitioningSameServer();
			Director.PopState(this);
			
			// Passes a null connection, unlike a successful join, which passes the live
			// connection.
			Director.PushState(new GameSetupScreen(null, _lobbyProvider, Background.Clone(), TextUtils.SanitizePlayerName(_playerName.Text), _chatBox.Messages), PopTaskMode.None);
		}

		void OnJoinGameClicked(IPEndPoint endPoint, IPEndPoint[] p2pEndPoints, bool askPassword) {
			JoinGame(endPoint, p2pEndPoints, true, askPassword);
		}

		/// <summary>
		/// Sends a join request and shows a cancellable "Joining" dialog. The dialog is then either
		/// replaced by game setup, turned into an error message, or left alone on cancel.
		/// </summary>
		protected async void JoinGame(IPEndPoint endPoint, IPEndPoint[] p2pEndPoints, bool sameServer, bool askPassword) {
			string password = "";
			if (askPassword) {
				string p = await TwoButtonTextEntryDialog.Show(TwoButtonTextEntryDialog.DefaultPassword, Strings.GetText("LobbyScreen/EnterPassword"), validator: str => str.Length > 0);
				password = p;

				// Cancelling the password prompt aborts before any message is allocated.
				if (p == null) return;
			}

			// Freed in finally, whatever the outcome. ConnectTo holds its own reference so the
			// data outlives this scope until the connection finishes.
			MessageData data = MessageData.Alloc();
			try {
				var message = new GameJoinRequestMessage(_playerName.Text, password);
				App.BinarySerializer.Write(data.GetWriter(), message);

				Task<(ConnectionResult result, IPEndPoint endPoint)> connection = ConnectTo(endPoint, p2pEndPoints, data);

				OneButtonDialog dialog = new OneButtonDialog(Strings.GetText("LobbyScreen/Joining"), Strings.GetText("Misc/Cancel"));
				dialog.ButtonClicked += (a, b) => GameApp.Messenger.CancelAllConnectionRequests();
				Director.PushState(dialog, PopTaskMode.None);

				(ConnectionResult result, IPEndPoint connectedEndPoint) = await connection;

				// If this screen was removed while waiting, for example via Back, any opened
				// connection is closed and nothing else happens.
				if (!Director.ContainsState(this)) {
					result.Connection?.Close();
					return;
				}

				switch (result.Response) {
					case ConnectionResponse.Succeeded:
						if (sameServer) {
							OnTransitioningSameServer();
						}
						Director.PopState(dialog);
						Director.PopState(this);

						Director.PushState(new GameSetupScreen(result.Connection, _lobbyProvider, Background.Clone(), TextUtils.SanitizePlayerName(_playerName.Text), _chatBox.Messages),
							PopTaskMode.None);
						break;
					case ConnectionResponse.Denied:
						// Use a BinaryReader to make sure we're the only one reading it
						BinaryReader reader = result.Message.Data.GetReader();
						// The denial payload is optional: a reason, then the host's version
						// string. An empty payload yields GameNotRunning and "unknown".
						GameJoinDenyReason reason = reader.BaseStream.Length - reader.BaseStream.Position > 0
							? App.BinarySerializer.Read<GameJoinDenyReason>(reader)
							: GameJoinDenyReason.GameNotRunning;
						string gameVersion = reader.BaseStream.Length - reader.BaseStream.Position > 0
							? reader.ReadString()
							: "unknown";
						
						// Retries once: a first attempt without a password that gets
						// IncorrectPassword pops the dialog and calls JoinGame again with a
						// prompt, targeting the endpoint that answered. The peer-to-peer list is
						// dropped for the retry. A second IncorrectPassword is shown as a message.
						if (reason == GameJoinDenyReason.IncorrectPassword && !askPassword) {
							Director.PopState(dialog);
							JoinGame(connectedEndPoint, null, sameServer, true);
							break;
						}

						// The text key is built from the reason's enum name and formatted with the
						// local and remote game versions.
						dialog.MessageLabel.Text = Strings.FormatText(
							"LobbyScreen/GameJoinDenyReason/" + reason, Versions.MPGameVersion, gameVersion);
						dialog.Button.TextProvider = Strings.KeyString("Misc/Okay");
						break;
					case ConnectionResponse.TimedOut:
						dialog.MessageLabel.Text = Strings.GetText("LobbyScreen/TimedOut");
						dialog.Button.TextProvider = Strings.KeyString("Misc/Okay");
						break;
					case ConnectionResponse.Cancelled:
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			} finally {
				data?.Dispose();
			}
		}

		/// <summary>
		/// When peer-to-peer is allowed and endpoints are given, asks the provider to open a port
		/// for the main endpoint, then tries each peer endpoint in order. The first result other
		/// than TimedOut is returned, including Denied or Cancelled. If every peer times out or
		/// none are given, the main endpoint is tried; with two peers that both time out, the third
		/// attempt goes to endPoint.
		/// </summary>
		async Task<(ConnectionResult result, IPEndPoint endPoint)> ConnectTo(IPEndPoint endPoint, IPEndPoint[] p2pEndPoints, MessageData data) {
			// We also need the MessageData to stay alive after this function returns and
			// onwards to when the connection completes, so we add our own reference for the
			// duration of this function.
			using var _ = data.Retain();

			if (Settings.AllowP2PConnections && p2pEndPoints != null && p2pEndPoints.Length > 0) {
				_lobbyProvider.RequestOpenPort(endPoint);
				foreach (IPEndPoint ep in p2pEndPoints) {
					ConnectionResult result = await GameApp.Messenger.ConnectTo(ep, data);
					if (result.Response != ConnectionResponse.TimedOut) {
						return (result, ep);
					}
				}
			}

			ConnectionResult conResult = await GameApp.Messenger.ConnectTo(endPoint, data);
			return (conResult, endPoint);
		}

		/// <summary>
		/// These static handlers open dialogs on top of the lobby without popping it.
		/// </summary>
		static void OnSettingsClicked(object sender, EventArgs e) {
			Director.PushState(new SettingsDialog(), PopTaskMode.None);
		}

		static void OnModsClicked(object sender, EventArgs e) {
			Director.PushState(new ModsDialog(), PopTaskMode.None);
		}
	}
}
