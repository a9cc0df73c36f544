/*
 * Builds a PvP scoreboard widget: a vertical list of player rows with one value column per
 * ColumnInfo, optionally grouped under per-team boxes that show team totals. The constructor
 * creates the header, the rows and the team boxes once from the mode's initial player list. Update
 * must then be called repeatedly: it pulls fresh values through the column delegates, caches them
 * in each row or box, and re-sorts. Sorting uses those cached values through IComparable, so it
 * only works after an Update. Interactive rows for other human players open a context menu to mute
 * them, and for a host to kick or ban them.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.MultiPlayer.Pvp
{
	/// <summary>
	/// Stacks its children top to bottom. It is sized once from the config and the column count,
	/// and the column set never changes after construction.
	/// </summary>
	class Scoreboard : LayoutBox
	{
		/// <summary>
		/// Read only while the scoreboard and its rows are built, so changing it afterwards has no
		/// effect on widgets that already exist.
		/// </summary>
		public class ScoreboardConfig
		{
			public readonly bool ShowTeams;
			public readonly string KeyStringGroup;
			/// <summary>
			/// List order is both the left-to-right display order and the sort priority: the first
			/// column decides, and later ones only break ties.
			/// </summary>
			public readonly List<ColumnInfo> Columns = new List<ColumnInfo>();
			public bool ShowColumnHeaders = true;
			public bool ShowObservers;
			public bool ShowLatency;
			public Halfling.Graphics.Text.DynamicFont Font = Halfling.Graphics.Text.DynamicFont.Default;
			public int HeaderFontSize = 16;
			public int TeamFontSize = 16;
			public int PlayerFontSize = 16;
			public Halfling.Graphics.Text.HAlignment NameAlignment;
			public float HeaderHeight = 28;
			public float TeamHeight = 28;
			public float PlayerHeight = 28;
			public float NameWidth = 200;
			public float ValueWidth = 100;
			public Halfling.Graphics.Text.HAlignment ValueAlignment = Halfling.Graphics.Text.HAlignment.Center;
			/// <summary>
			/// When set, each row gets a full-size overlay button, and rows of other human players
			/// get a context menu on alt-click.
			/// </summary>
			public bool Interactive;

			public ScoreboardConfig(bool showTeams,string keyStringGroup)
			{
				ShowTeams = showTeams;
				KeyStringGroup = keyStringGroup;
			}
		}

		/// <summary>
		/// One scoreboard column. FormatValue is optional; when it is null, the value's plain float
		/// ToString is shown.
		/// </summary>
		public class ColumnInfo
		{
			public ITextProvider Name;
			/// <summary>
			/// Takes a player index and is called for non-observer rows on every Update.
			/// GetValueForTeam takes a team number and is only called when team boxes exist.
			/// SortAscending false puts larger values first.
			/// </summary>
			public Func<int, float> GetValueForPlayer;
			public Func<int, float> GetValueForTeam;
			public Func<float, string> FormatValue;
			public bool SortAscending;
		}

		private const float COLUMN_PADDING = 5;

		private readonly PvpGameModeManager _mode;
		private readonly List<ColumnInfo> _columns;
		private readonly Dictionary<int, PlayerRow> _players = new Dictionary<int, PlayerRow>();
		private readonly Dictionary<int, TeamBox> _teams = new Dictionary<int, TeamBox>();

		public Scoreboard(PvpGameModeManager mode, ScoreboardConfig config)
		{
			if (mode == null)
				throw new ArgumentNullException(nameof(mode));
			if (config == null)
				throw new ArgumentNullException(nameof(config));
			_mode = mode;
			// Copied so the per-column label and value arrays sized from this list stay in step
			// with it even if config.Columns changes later.
			_columns = new List<ColumnInfo>(config.Columns);
			AutoSize.AutoHeightMode = AutoSizeMode.TakeLargest;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			// Name column plus one value column and padding per column; e.g. NameWidth 200,
			// ValueWidth 100 and 3 columns give 200 + 105 * 3 = 515.
			Width = config.NameWidth + (config.ValueWidth + COLUMN_PADDING) * _columns.Count;
			if (config.ShowColumnHeaders)
			{
				var headerBox = new LayoutBox();
				headerBox.NineSlice.Flags = Halfling.Gui.NineSliceFlags.None;
				headerBox.AutoSize.AutoHeightMode = AutoSizeMode.TakeLargest;
				headerBox.AutoSize.MinHeight = config.HeaderHeight;
				headerBox.DockMode = DockMode.Top;
				headerBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				headerBox.Children.WidgetPadding = new Halfling.Geometry.Vector2D(COLUMN_PADDING, 0);
				DockedChildren.Add(headerBox);

				var nameHeaderLbl = new Label();
				nameHeaderLbl.Width = config.NameWidth;
				nameHeaderLbl.AutoSize.AutoHeightMode = AutoSizeMode.TakeLargest;
				nameHeaderLbl.TextProvider = Strings.KeyString(config.KeyStringGroup + "/Scoreboard/PlayerName");
				nameHeaderLbl.TextRenderer.Font = config.Font;
				nameHeaderLbl.TextRenderer.FontSize = config.HeaderFontSize;
				nameHeaderLbl.TextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold | Halfling.Graphics.Text.FontStyle.BlackOutline;
				nameHeaderLbl.TextRenderer.HAlignment = config.NameAlignment;
				nameHeaderLbl.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Middle;
				nameHeaderLbl.TextRenderer.Padding = new Borders(0, 6, 0, 6);
				headerBox.AddChild(nameHeaderLbl);

				foreach (var col in _columns)
				{
					var colHeader = new Label();
					colHeader.Width = config.ValueWidth;
					colHeader.AutoSize.AutoHeightMode = AutoSizeMode.TakeLargest;
					colHeader.TextProvider = col.Name;
					colHeader.TextRenderer.Font = config.Font;
					colHeader.TextRenderer.FontSize = config.HeaderFontSize;
					colHeader.TextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold | Halfling.Graphics.Text.FontStyle.BlackOutline;
					colHeader.TextRenderer.HAlignment = config.ValueAlignment;
					colHeader.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Middle;
					colHeader.TextRenderer.Padding = new Borders(0, 6, 0, 6);
					headerBox.AddChild(colHeader);
				}
			}

			// Decides whether other players' context menus also get kick and ban items.
			bool isLocalPlayerHost = mode.Init.Players[mode.Init.LocalPlayerIndex].IsHost;

			for (int i = 0; i < mode.Init.Players.Count; ++i)
			{
				var player = mode.Init.Players[i];
				bool isPlayer = i == mode.Init.LocalPlayerIndex;
				// Team -1 marks an observer. Observers go straight into the scoreboard, never into
				// a team box, and only when ShowObservers is set.
				if (player.Team == -1)
				{
					if (config.ShowObservers)
					{
						var row = new PlayerRow(this, mode, i, player, config, isPlayer, isLocalPlayerHost);
						_players.Add(i, row);
						AddChild(row);
					}
				}
				else
				{
					var row = new PlayerRow(this, mode, i, player, config, isPlayer, isLocalPlayerHost);
					_players.Add(i, row);
					if (config.ShowTeams)
					{
						// The box key comes from the live game state rather than the init data.
						// The first member of a team creates its box, so boxes start in the order
						// of their first member's index until Update sorts them.
						int team = mode.Game.GetPlayerState(i).Team;
						if (!_teams.TryGetValue(team, out var teamBox))
						{
							_teams.Add(team, teamBox = new TeamBox(this, team, config));
							AddChild(teamBox);
						}
						teamBox.AddChild(row);
					}
					else
					{
						AddChild(row);
					}
				}
			}

			// Fades the scoreboard in and out over 0.1 s by pulling its colour toward transparent
			// white with weight 1 minus the tween weight; at full weight the influence is zero.
			Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
			{
				widget.Animator.AddActiveInfluencer(new Halfling.Gui.Animation.ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, () => 1 - weightFunc()));
			})
			{
				InTime = 0.1f,
				OutTime = 0.1f,
				DontAnimateAtFull = true
			});
		}

		/// <summary>
		/// Values are refreshed before any sort because CompareTo reads only the cached column
		/// values. Rows are sorted inside each team box first, then the top-level boxes and loose
		/// rows.
		/// </summary>
		public void Update()
		{
			foreach (var pair in _players)
				pair.Value.Update();
			foreach (var pair in _teams)
			{
				pair.Value.Update();
				pair.Value.Children.Sort();
			}
			Children.Sort();
		}

		/// <summary>
		/// One team: a docked header with the team name and team-level column values, and the
		/// team's player rows stacked below it as children.
		/// </summary>
		private class TeamBox : LayoutBox, IComparable, IComparable<TeamBox>
		{
			private readonly Scoreboard _scoreboard;
			private readonly int _team;
			private readonly Label _teamNameLbl;
			private readonly Label[] _columnLabels;
			private readonly float[] _columnValues;

			public TeamBox(Scoreboard scoreboard, int team, ScoreboardConfig config)
			{
				_scoreboard = scoreboard;
				_team = team;
				NineSlice.Flags = NineSliceFlags.None;
				AutoSize.AutoHeightMode = AutoSizeMode.TakeLargest;
				Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

				var headerBox = new LayoutBox();
				headerBox.NineSlice.Flags = NineSliceFlags.None;
				headerBox.Height = config.TeamHeight;
				headerBox.DockMode = DockMode.Top;
				headerBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				headerBox.Children.WidgetPadding = new Halfling.Geometry.Vector2D(COLUMN_PADDING, 0);
				DockedChildren.Add(headerBox);

				_teamNameLbl = new Label();
				_teamNameLbl.Width = config.NameWidth;
				// Team numbers are zero-based, so team 0 is shown as 1.
				_teamNameLbl.TextProvider = Strings.KeyStringFmt(config.KeyStringGroup + "/TeamFmt", team + 1);
				_teamNameLbl.TextRenderer.Font = config.Font;
				_teamNameLbl.TextRenderer.FontSize = config.TeamFontSize;
				_teamNameLbl.TextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold;
				_teamNameLbl.TextRenderer.HAlignment = config.NameAlignment;
				_teamNameLbl.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit;
				headerBox.AddChild(_teamNameLbl);

				_columnLabels = new Label[scoreboard._columns.Count];
				_columnValues = new float[scoreboard._columns.Count];
				for (int i = 0; i < _columnLabels.Length; ++i)
				{
					var lbl = new Label();
					lbl.Width = config.ValueWidth;
					lbl.TextRenderer.Font = config.Font;
					lbl.TextRenderer.FontSize = config.TeamFontSize;
					lbl.TextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold;
					lbl.TextRenderer.HAlignment = config.ValueAlignment;
					lbl.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit;
					headerBox.AddChild(lbl);
					_columnLabels[i] = lbl;
				}
			}

			public void Update()
			{
				// Strikethrough is only ever OR-ed in, so once a team is shown as defeated it
				// stays struck on later updates.
				bool isDefeated = _scoreboard._mode.IsTeamDefeated(_team);
				for (int i = 0; i < _columnLabels.Length; ++i)
				{
					var info = _scoreboard._columns[i];
					var label = _columnLabels[i];
					float val = info.GetValueForTeam(_team);
					_columnValues[i] = val;
					label.Text = info.FormatValue?.Invoke(val) ?? val.ToString();
					if (isDefeated)
						label.TextRenderer.FontStyle |= Halfling.Graphics.Text.FontStyle.Strikethrough;
				}
				if (isDefeated)
					_teamNameLbl.TextRenderer.FontStyle |= Halfling.Graphics.Text.FontStyle.Strikethrough;
			}

			/// <summary>
			/// Used by Children.Sort on mixed children: a team box always sorts before a player
			/// row, matching PlayerRow returning 1 in the reverse case.
			/// </summary>
			int IComparable.CompareTo(object other)
			{
				if (other is PlayerRow)
					return -1;
				return CompareTo((TeamBox)other);
			}

			/// <summary>
			/// Compares column by column, and the first differing column decides. Ascending columns
			/// keep the sign; others flip it so larger values come first. E.g. values [10, 3]
			/// against [10, 5] with a descending second column give c = -1, returned as 1, so the
			/// box with 5 sorts first.
			/// </summary>
			public int CompareTo(TeamBox other)
			{
				for (int i = 0; i < _columnValues.Length; ++i)
				{
					int c = _columnValues[i].CompareTo(other._columnValues[i]);
					if (c != 0)
					{
						if (_scoreboard._columns[i].SortAscending)
							return c;
						else
							return -c;
					}
				}
				return 0;
			}
		}

		/// <summary>
		/// One player's line: optional status icons, the coloured name, and one value label per
		/// column for non-observers.
		/// </summary>
		private class PlayerRow : LayoutBox, IComparable, IComparable<PlayerRow>
		{
			private readonly Scoreboard _scoreboard;
			private readonly int _playerIndex;
			private readonly MPPlayerInit _playerInit;
			private readonly Image _hostImg, _latencyImg, _disconnectedImg, _waitingImg;
			private readonly Label _nameLbl;
			private readonly Label[] _columnLabels;
			private readonly float[] _columnValues;

			public PlayerRow(Scoreboard scoreboard, PvpGameModeManager mode, int playerIndex, MPPlayerInit playerInit, ScoreboardConfig config, bool isLocalPlayer, bool localPlayerIsHost)
			{
				_scoreboard = scoreboard;
				_playerIndex = playerIndex;
				_playerInit = playerInit;
				NineSlice.Flags = NineSliceFlags.None;
				AutoSize.AutoHeightMode = AutoSizeMode.TakeLargest;
				AutoSize.MinHeight = config.PlayerHeight;
				Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				Children.WidgetPadding = new Halfling.Geometry.Vector2D(COLUMN_PADDING, 0);

				// Takes the player's scheme colour and forces HSV value to 1 while keeping hue and
				// saturation, so dark colours stay readable as text.
				var color = mode.Rules.PlayerColorSchemes[mode.SimMode.GetPlayerColorSchemeIndex(playerIndex)].RoofBaseColor;
				color.ToHSV(out var hue, out var sat, out var val);
				color = Halfling.Graphics.Color.FromHSV(hue, sat, 1);

				float w = config.NameWidth;
				// Team members are indented by 25; the same amount comes off the name width so the
				// row's total width still matches the columns.
				if (config.ShowTeams && !_playerInit.IsObserver)
				{
					Children.BorderPadding = new Borders(25, 0, 0, 0);
					w -= Children.BorderPadding.Left;
				}

				if (config.Interactive)
				{
					var button = new DynamicWidget();
					// Fills the row but is ignored by layout, so it overlays the row without
					// taking a slot. Highlighted and pressed states copy the normal look and then
					// show only an outline.
					button.AnchorRect = AnchorPresets.Fill;
					button.IgnoreInLayout = true;
					button.StateHighlightedNineSlice.CopySettingsFrom(button.StateNormalNineSlice);
					button.StatePressedNineSlice.CopySettingsFrom(button.StateNormalNineSlice);
					button.StateNormalNineSlice.Flags = Halfling.Gui.NineSliceFlags.None;
					button.StateHighlightedNineSlice.Flags = Halfling.Gui.NineSliceFlags.Outline;
					button.StatePressedNineSlice.Flags = Halfling.Gui.NineSliceFlags.Outline;
					button.StateHighlightedNineSlice.SelfActive = false;
					button.StatePressedNineSlice.SelfActive = false;
					button.InputStateAudio.PressedSound = null;
					AddChild(button);
					// Menu only for other human players; kick and ban are added only when the
					// local player is host.
					if (!isLocalPlayer && _playerInit.IsHuman)
					{
						var menu = new ContextMenu();
						var muteBtn = menu.AddToggleItem(toggleStyle: Halfling.Gui.ToggleButton.Style.Checkbox, text: Strings.KeyString("LobbyScreen/Mute"),
							isSelected: false, icon: null, selected: null);
						muteBtn.ToolTips.TextProvider = Strings.KeyString("LobbyScreen/MuteTip");
						// Initial state comes from the saved muted list and is set before the
						// handlers are subscribed, so it never reaches OnMuted or OnUnmuted.
						muteBtn.IsSelected = Settings.MutedPlayers.Contains(_playerInit.MachineID);
						muteBtn.Selected += OnMuted;
						muteBtn.Deselected += OnUnmuted;
						muteBtn.CloseWhenClicked = false;
						if (localPlayerIsHost)
						{
							menu.AddItem(text: Strings.KeyString("GameSetupScreen/KickPlayer"), icon: null, handler: OnKickClicked);
							menu.AddItem(text: Strings.KeyString("GameSetupScreen/BanPlayer"), icon: null, handler: OnBanClicked);
						}
						button.ConfigureAltClick(Garvetix.Input.Inputs.General.UIAltClick, (sender, args) =>
						{
							menu.ShowNearCursor(Root);
						}, Garvetix.Gui.WidgetRules.Instance.RightClickCursor);
					}
				}

				// Host, AI and human get different icons, and a human also gets a waiting icon.
				// Update keeps at most one of the status images visible, matching the single icon
				// slot taken off the name width below.
				if (config.ShowLatency)
				{
					if (_playerInit.IsHost)
					{
						_hostImg = new Image(GameApp.Rules.Menus.HostIcon);
						_hostImg.Width = config.PlayerHeight;
						_hostImg.ToolTips.TextProvider = Strings.KeyString("Multiplayer/Host");
						_hostImg.Sprite.ScaleMode = Halfling.Gui.SpriteScaleMode.ScaleRespectingAspectRatio;
						AddChild(_hostImg);
					}
					else if (_playerInit.IsAIPlayer)
					{
						var aiImg = new Image(GameApp.Rules.Menus.AiIcon);
						aiImg.Width = config.PlayerHeight;
						aiImg.ToolTips.TextProvider = Strings.KeyString("Multiplayer/AI");
						aiImg.Sprite.ScaleMode = Halfling.Gui.SpriteScaleMode.ScaleRespectingAspectRatio;
						AddChild(aiImg);
					}
					else if (_playerInit.IsHuman)
					{
						_latencyImg = new Image();
						_latencyImg.Width = config.PlayerHeight;
						_latencyImg.Sprite.ScaleMode = Halfling.Gui.SpriteScaleMode.ScaleRespectingAspectRatio;
						AddChild(_latencyImg);
						_disconnectedImg = new Image(GameApp.Rules.Menus.DisconnectedIcon);
						_disconnectedImg.SelfActive = false;
						_disconnectedImg.Width = config.PlayerHeight;
						_disconnectedImg.ToolTips.TextProvider = Strings.KeyString("Multiplayer/Disconnected");
						_disconnectedImg.Sprite.ScaleMode = Halfling.Gui.SpriteScaleMode.ScaleRespectingAspectRatio;
						AddChild(_disconnectedImg);
					}
					if (_playerInit.IsHuman)
					{
						_waitingImg = new Image(GameApp.Rules.Menus.WaitingIcon);
						_waitingImg.SelfActive = false;
						_waitingImg.Width = config.PlayerHeight;
						_waitingImg.ToolTips.TextProvider = Strings.KeyString("Multiplayer/Waiting");
						_waitingImg.Sprite.ScaleMode = Halfling.Gui.SpriteScaleMode.ScaleRespectingAspectRatio;
						AddChild(_waitingImg);
					}

					// E.g. NameWidth 200, team indent 25, PlayerHeight 28: 200 - 25 - (28 + 5) =
					// 142 for the name.
					w -= config.PlayerHeight + COLUMN_PADDING;
				}

				if (_playerInit.IsObserver)
				{
					var obsImg = new Image(GameApp.Rules.Menus.ObserverIcon);
					obsImg.Width = config.PlayerHeight;
					obsImg.ToolTips.TextProvider = Strings.KeyString("Multiplayer/Observer");
					obsImg.Sprite.ScaleMode = Halfling.Gui.SpriteScaleMode.ScaleRespectingAspectRatio;
					AddChild(obsImg);
					w -= obsImg.Width + COLUMN_PADDING;
				}

				_nameLbl = new Label();
				_nameLbl.Width = w;
				_nameLbl.AutoSize.AutoHeightMode = AutoSizeMode.TakeSmallest;
				_nameLbl.Text = mode.GetPlayerName(playerIndex);
				_nameLbl.TextRenderer.Font = config.Font;
				_nameLbl.TextRenderer.FontSize = config.PlayerFontSize;
				_nameLbl.TextRenderer.HAlignment = config.NameAlignment;
				_nameLbl.TextRenderer.Color = color;
				// Long names are minified to fit the reduced width computed above.
				_nameLbl.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.MinifyToFit;
				AddChild(_nameLbl);

				// Observers have no value labels. Their arrays stay null, and Update and CompareTo
				// check IsObserver before touching them.
				if (!_playerInit.IsObserver)
				{
					_columnLabels = new Label[scoreboard._columns.Count];
					_columnValues = new float[scoreboard._columns.Count];
					for (int i = 0; i < _columnLabels.Length; ++i)
					{
						var lbl = new Label();
						lbl.Width = config.ValueWidth;
						lbl.TextRenderer.Font = config.Font;
						lbl.TextRenderer.FontSize = config.PlayerFontSize;
						lbl.TextRenderer.HAlignment = config.ValueAlignment;
						lbl.TextRenderer.Color = color;
						lbl.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit;
						// With teams shown, value text is fixed at size 14, overriding
						// PlayerFontSize.
						if (config.ShowTeams)
							lbl.TextRenderer.FontSize = 14;
						AddChild(lbl);
						_columnLabels[i] = lbl;
					}
				}
			}

			public void Update()
			{
				// Connection icons only change for human players and only when the net manager is
				// a BaseMPManager; otherwise they keep their constructed state.
				if (_playerInit.IsHuman && _scoreboard._mode.Game.NetManager is BaseMPManager netManager)
				{
					var plr = netManager.GetPlayer(_playerInit.PlayerID);
					// Waiting shows only while still connected and delaying; disconnected shows
					// once the player has left; latency shows otherwise.
					if (_waitingImg != null)
						_waitingImg.SelfActive = !plr.HasLeftGame && plr.IsDelayingGame;
					if (_disconnectedImg != null)
						_disconnectedImg.SelfActive = plr.HasLeftGame;
					if (_hostImg != null)
						_hostImg.SelfActive = !plr.IsDelayingGame;
					if (_latencyImg != null)
					{
						_latencyImg.SelfActive = !plr.HasLeftGame && !plr.IsDelayingGame;
						_latencyImg.Sprite.CopySpriteFrom(GameApp.Rules.Menus.GetLatencyLevel(plr.Latency, false).Sprite);
						_latencyImg.ToolTips.Text = Strings.FormatText("LobbyScreen/LatencyFmt", (int)plr.Latency.Milliseconds);
					}
				}

				// Observers are never treated as defeated, and their name is never struck through.
				bool isDefeated = !_playerInit.IsObserver && _scoreboard._mode.IsPlayerDefeated(_playerIndex);
				if (!_playerInit.IsObserver)
				{
					for (int i = 0; i < _columnLabels.Length; ++i)
					{
						var info = _scoreboard._columns[i];
						var label = _columnLabels[i];
						float val = info.GetValueForPlayer(_playerIndex);
						_columnValues[i] = val;
						label.Text = info.FormatValue?.Invoke(val) ?? val.ToString();
						if (isDefeated)
							label.TextRenderer.FontStyle |= Halfling.Graphics.Text.FontStyle.Strikethrough;
					}
				}
				if (isDefeated)
					_nameLbl.TextRenderer.FontStyle |= Halfling.Graphics.Text.FontStyle.Strikethrough;
			}

			/// <summary>
			/// A row against a team box returns 1, so loose rows sort after all team boxes.
			/// </summary>
			int IComparable.CompareTo(object other)
			{
				if (other is TeamBox)
					return 1;
				return CompareTo((PlayerRow)other);
			}

			/// <summary>
			/// Observers sort after every non-observer and tie with each other. Other rows use the
			/// same column-by-column rule as TeamBox.
			/// </summary>
			public int CompareTo(PlayerRow other)
			{
				if (_playerInit.IsObserver)
				{
					if (other._playerInit.IsObserver)
						return 0;
					return 1;
				}
				if (other._playerInit.IsObserver)
					return -1;
				for (int i = 0; i < _columnValues.Length; ++i)
				{
					int c = _columnValues[i].CompareTo(other._columnValues[i]);
					if (c != 0)
					{
						if (_scoreboard._columns[i].SortAscending)
							return c;
						else
							return -c;
					}
				}
				return 0;
			}

			private void OnMuted(object sender, EventArgs e)
			{
				// Mute state is keyed by the player's machine ID, not the player index.
				Settings.MutedPlayers.Add(_playerInit.MachineID);
			}

			private void OnUnmuted(object sender, EventArgs e)
			{
				Settings.MutedPlayers.Remove(_playerInit.MachineID);
			}

			private void OnKickClicked(object sender, EventArgs e)
			{
				// The cast relies on kick and ban items only existing when the local player is
				// host.
				var hostmgr = (MPHostManager)_scoreboard._mode.Game.NetManager;
				hostmgr.KickPlayer(_playerInit.PlayerID);
			}

			/// <summary>
			/// Asks for confirmation first. Only the left button kicks the player and then adds
			/// their machine ID to the banned list.
			/// </summary>
			private async void OnBanClicked(object sender, EventArgs e)
			{
				var result = await TwoButtonDialog.Show(Strings.GetText("GameSetupScreen/BanConfirm"));
				if (result == TwoButtonDialog.DialogResponse.ButtonLeft)
				{
					OnKickClicked(null, null);
					Settings.BannedPlayers.Add(_playerInit.MachineID);
				}
			}
		}
	}
}
