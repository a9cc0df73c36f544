/*
 * Builds a multiplayer scoreboard widget. It has an optional header row of column names, then one
 * row per player; when teams are shown, non-observer rows are grouped into per-team boxes, and
 * observer rows sit directly under the scoreboard. Each column supplies callbacks that give a
 * float per player and per team. Cells are created empty by the constructors, and only Update
 * fills them, records the values and re-sorts team boxes, the rows inside each team and the
 * top-level children column by column. Rows also mirror connection state from the network manager
 * and show defeated players or teams in italics. Interactive rows open a right-click menu to mute,
 * kick or ban.
 */
#nullable enable
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Network;
using Halfling.Platforms;
using System;
using System.Collections.Generic;
using Garvetix.Localization;
using Garvetix.Input;
using Halfling.Graphics.Text;

namespace Garvetix.Modes.Pvp;

class Scoreboard : LayoutBox
{
	/// <summary>
	/// Queried on every Update for the net manager and for defeat state; nothing it returns is
	/// cached by the scoreboard.
	/// </summary>
	public interface IScoreboardDataProvider
	{
		NetManager NetManager { get; }

		bool IsPlayerDefeated(MessengerID playerID);
		bool IsTeamDefeated(int team);
	}
	
	/// <summary>
	/// Read only while the widgets are built; the rows and team boxes keep no reference to it, so
	/// later edits do not change an existing scoreboard.
	/// </summary>
	public class ScoreboardConfig
	{
		public bool ShowTeams;
		/// <summary>
		/// Prefix for string keys, joined with "/Scoreboard/PlayerName" for the name header and
		/// "/TeamFmt" for team titles.
		/// </summary>
		public string KeyStringGroup;
		public bool ShowLatency;

		/// <summary>
		/// Rows are created in this order, and a team box is created where its first member
		/// appears, but Update re-sorts them.
		/// </summary>
		public readonly List<PlayerInfo> Players = new List<PlayerInfo>();
		public readonly List<ColumnInfo> Columns = new List<ColumnInfo>();

		public bool ShowColumnHeaders = true;
		public Font Font = Font.Default;
		public int HeaderFontSize = 16;
		public int TeamFontSize = 16;
		public int PlayerFontSize = 16;
		public float HeaderHeight = 28;
		public float TeamHeight = 28;
		public float PlayerHeight = 28;
		public float NameWidth = 200;
		public float ValueWidth = 100;
		public HAlignment NameAlignment;
		public HAlignment ValueAlignment = HAlignment.Center;
		/// <summary>
		/// Adds a clickable overlay to each row; the context menu is attached only for other human
		/// players.
		/// </summary>
		public bool Interactive;
		/// <summary>
		/// Chooses between host kick and ban items and a local ban toggle; the kick handler casts
		/// the net manager to MPHostManager.
		/// </summary>
		public bool LocalPlayerIsHost;
		/// <summary>
		/// How many icons a victory point column shows.
		/// </summary>
		public int VictoryPointLimit;
	}

	public class PlayerInfo
	{
		public string Name;
		public MessengerID PlayerID;
		public MachineID MachineID;
		/// <summary>
		/// When set, tints both the name label and the row's value labels.
		/// </summary>
		public Color? Color;
		/// <summary>
		/// Shown as team + 1 in the team title, so team 0 is titled with 1.
		/// </summary>
		public int Team;
		public bool IsLocalPlayer;
		public bool IsHost;
		public bool IsHuman;
		public bool IsAIPlayer;
		public bool IsObserver;
	}

	public class ColumnInfo
	{
		public ITextProvider Name;
		/// <summary>
		/// Called for each non-observer row on every Update; the result is shown and also used as
		/// that column's sort key.
		/// </summary>
		public Func<MessengerID, float> GetValueForPlayer;
		public Func<int, float> GetValueForTeam;
		public Func<float, string>? FormatValue;
		/// <summary>
		/// When false, the comparison is negated so larger values sort first.
		/// </summary>
		public bool SortAscending;
		/// <summary>
		/// When set, a player's cell shows this texture instead of the value text.
		/// </summary>
		public Func<MessengerID, Texture?>? GetShipTexture;
		/// <summary>
		/// Called with true for team rows and false for player rows; a cell it refuses stays empty.
		/// </summary>
		public Func<bool, bool>? ShowColumn;
		public bool XmlFormatting;
		/// <summary>
		/// A victory point column shows the config's VictoryPointLimit icons, the first value of
		/// them as won; the two images give the looks.
		/// </summary>
		public bool IsVPColumn;
		public Image? VPIcon;
		public Image? VPWonIcon;

		public ColumnInfo() { }

		/// <summary>
		/// Leaves the optional members unset; without FormatValue, UpdateCell falls back to
		/// value.ToString().
		/// </summary>
		public ColumnInfo(ITextProvider name, Func<MessengerID, float> getValueForPlayer, Func<int, float> getValueForTeam)
		{
			Name = name;
			GetValueForPlayer = getValueForPlayer;
			GetValueForTeam = getValueForTeam;
		}

		/// <summary>
		/// Makes a cell of this column: a box of the value width holding the label, and the image
		/// or victory point icons the column shows in its place.
		/// </summary>
		internal LayoutBox CreateCell(ScoreboardConfig config, int fontSize, FontStyle fontStyle, out Label valueLabel)
		{
			// The label is always child 0 and any image or icon box is child 1; UpdateCell relies
			// on that index.
			var cell = new LayoutBox { Width = config.ValueWidth };
			cell.NineSlice.Flags = NineSliceFlags.None;
			cell.AutoSize.AutoHeightMode = AutoSizeMode.GrowOnly;
			valueLabel = new Label { AnchorRect = AnchorPresets.Fill };
			valueLabel.TextRenderer.Font = config.Font;
			valueLabel.TextRenderer.FontSize = fontSize;
			valueLabel.TextRenderer.FontStyle = fontStyle;
			valueLabel.TextRenderer.HAlignment = config.ValueAlignment;
			valueLabel.TextRenderer.OversizeMode = OversizeMode.None;
			valueLabel.TextRenderer.XmlFormatting = XmlFormatting;
			// Lets UpdateCell find the cell from the label alone, so rows only need to keep the
			// labels.
			valueLabel.UserData = cell;
			cell.AddChild(valueLabel);
			// A ship texture wins over IsVPColumn when both are set, and UpdateCell checks them in
			// the same order.
			if (GetShipTexture != null)
			{
				cell.AddChild(new Image { AnchorRect = AnchorPresets.Fill });
			}
			else if (IsVPColumn)
			{
				var icons = new LayoutBox { AnchorRect = AnchorPresets.Fill };
				icons.NineSlice.Flags = NineSliceFlags.None;
				icons.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
				// With a VictoryPointLimit of 0 the icon box stays empty.
				for (int i = 0; i < config.VictoryPointLimit; i++)
				{
					icons.AddChild(new Image(VPIcon?.Sprite));
				}
				cell.AddChild(icons);
			}
			return cell;
		}

		/// <summary>
		/// Shows <paramref name="value"/> in a cell made by CreateCell.
		/// </summary>
		internal void UpdateCell(Label valueLabel, float value, bool isTeamRow, MessengerID playerID)
		{
			// Only works for labels made by CreateCell, whose UserData is the cell.
			var cell = (LayoutBox)valueLabel.UserData!;
			// A refused cell keeps its place in the row, only its content is hidden.
			bool show = ShowColumn?.Invoke(isTeamRow) ?? true;
			// Hides or shows every child, including the label, so a refused cell is blank whatever
			// its column kind.
			foreach (Widget content in cell.Children)
				content.SelfActive = show;
			if (GetShipTexture != null)
			{
				// Team rows leave the image untouched because they have no player ID to look up.
				if (!isTeamRow)
					((Image)cell.Children[1]).Sprite.CopySpriteFrom(GetShipTexture(playerID));
			}
			else if (IsVPColumn)
			{
				var icons = (LayoutBox)cell.Children[1];
				// An icon counts as won while i < value; with value 2.5 and 5 icons, icons 0, 1
				// and 2 are won and 3 and 4 are plain.
				for (int i = 0; i < icons.Children.Count; i++)
				{
					((Image)icons.Children[i]).Sprite.CopySpriteFrom((i < value ? VPWonIcon : VPIcon)?.Sprite);
				}
			}
			else
			{
				// Only plain columns write text; in image and victory point columns the label
				// keeps the empty text it started with.
				valueLabel.Text = FormatValue?.Invoke(value) ?? value.ToString();
			}
		}
	}

	/// <summary>
	/// Horizontal gap between cells, also counted once per column in the scoreboard width.
	/// </summary>
	const float COLUMN_PADDING = 5;

	readonly IScoreboardDataProvider _data;
	readonly List<ColumnInfo> _columns;
	readonly List<PlayerRow> _players = new List<PlayerRow>();
	readonly Dictionary<int, TeamBox> _teams = new Dictionary<int, TeamBox>();

	public Scoreboard(IScoreboardDataProvider data, ScoreboardConfig config)
	{
		if (data == null)
			throw new ArgumentNullException("data");
		if (config == null)
			throw new ArgumentNullException("config");

		_data = data;
		// Copied so that every row and team box sizes its arrays from the same column count, even
		// if config.Columns changes afterwards.
		_columns = new List<ColumnInfo>(config.Columns);

		AutoSize.AutoHeightMode = AutoSizeMode.GrowOnly;
		Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		// For example, NameWidth 200, ValueWidth 100 and 3 columns give 200 + 105 * 3 = 515.
		Width = config.NameWidth + (config.ValueWidth + COLUMN_PADDING) * _columns.Count;

		// Make column headings.
		if (config.ShowColumnHeaders)
		{
			LayoutBox headerBox = new LayoutBox();
			headerBox.NineSlice.Flags = NineSliceFlags.None;
			headerBox.AutoSize.AutoHeightMode = AutoSizeMode.GrowOnly;
			headerBox.AutoSize.MinHeight = config.HeaderHeight;
			headerBox.DockMode = DockMode.Top;
			headerBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			headerBox.Children.WidgetPadding = new Vector2(COLUMN_PADDING, 0);
			DockedChildren.Add(headerBox);

			const int PADDING = 6;

			Label nameLabel = new Label();
			nameLabel.Width = config.NameWidth;
			nameLabel.AutoSize.AutoHeightMode = AutoSizeMode.GrowOnly;
			// Uses the config's key group so each mode can supply its own heading text.
			nameLabel.TextProvider = Strings.KeyString(config.KeyStringGroup + "/Scoreboard/PlayerName");
			nameLabel.TextRenderer.Font = config.Font;
			nameLabel.TextRenderer.FontSize = config.HeaderFontSize;
			nameLabel.TextRenderer.FontStyle = FontStyle.Underline | FontStyle.Bold;
			nameLabel.TextRenderer.HAlignment = config.NameAlignment;
			nameLabel.TextRenderer.VAlignment = VAlignment.Center;
			nameLabel.TextRenderer.Padding = new Borders(0, PADDING, 0, PADDING);
			headerBox.AddChild(nameLabel);

			foreach (ColumnInfo column in _columns)
			{
				Label valueLabel = new Label();
				valueLabel.Width = config.ValueWidth;
				valueLabel.AutoSize.AutoHeightMode = AutoSizeMode.GrowOnly;
				valueLabel.TextProvider = column.Name;
				valueLabel.TextRenderer.Font = config.Font;
				valueLabel.TextRenderer.FontSize = config.HeaderFontSize;
				valueLabel.TextRenderer.FontStyle = FontStyle.Underline | FontStyle.Bold;
				valueLabel.TextRenderer.HAlignment = config.ValueAlignment;
				valueLabel.TextRenderer.VAlignment = VAlignment.Center;
				valueLabel.TextRenderer.Padding = new Borders(0, PADDING, 0, PADDING);
				headerBox.AddChild(valueLabel);
			}
		}

		// Make player rows.
		for (int i = 0; i < config.Players.Count; i++)
		{
			PlayerInfo player = config.Players[i];
			if (player.IsObserver)
			{
				// Observers come at the end of the list.
				PlayerRow row = new PlayerRow(this, data, player, config);
				_players.Add(row);
				// Observers never go into a team box, even with ShowTeams; the sort in Update puts
				// them after the team boxes and the other rows.
				AddChild(row);
			}
			else
			{
				// Non-observers are grouped by team.
				PlayerRow row = new PlayerRow(this, data, player, config);
				_players.Add(row);

				if (config.ShowTeams)
				{
					int team = player.Team;
					// The first player of a team creates its box and adds it to the scoreboard;
					// later members only join that box.
					if (!_teams.TryGetValue(team, out TeamBox? teamBox))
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

		// Auto-active.
		WidgetTriggerManager triggers = Triggers;
		// Fades the scoreboard over 0.1 s when its self-active state changes, using a
		// TransparentWhite color influencer.
		triggers.Add(new WidgetSelfActiveTweenTrigger((Widget widget, InfluencerWeightFunc weightFunc) =>
		{
			widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () =>
			{
				const float INVERSE_SCALER = 1.0f;
				float? inverseWeight = weightFunc();
				// Inverts the tween weight, so 0.25 becomes 0.75 and 1 becomes 0; a null weight
				// stays null.
				return inverseWeight.HasValue ? INVERSE_SCALER - inverseWeight.GetValueOrDefault() : null;
			}));
		})
		{
			InTime = 0.1f,
			OutTime = 0.1f,
			DontAnimateAtFull = true
		});
	}

	/// <summary>
	/// Rows and teams are updated before any sort so the compared values are from this frame.
	/// </summary>
	public void Update()
	{
		foreach (PlayerRow row in _players)
			row.Update();

		foreach (TeamBox team in _teams.Values)
		{
			team.Update();
			// Sorts the member rows inside one team; the header is docked, so it is not part of
			// Children.
			team.Children.Sort();
		}

		// Orders team boxes before player rows, and observer rows after the other rows.
		Children.Sort();
	}

	/// <summary>
	/// One team's header line, holding its title and the per-team column values, with that team's
	/// player rows stacked beneath it.
	/// </summary>
	class TeamBox : LayoutBox, IComparable, IComparable<TeamBox>
	{
		readonly Scoreboard _scoreboard;
		readonly int _team;
		readonly Label _teamNameLbl;
		readonly Label[] _columnLabels;
		/// <summary>
		/// Written only by Update; all values are zero until then, so teams tie before the first
		/// Update.
		/// </summary>
		readonly float[] _columnValues;

		public TeamBox(Scoreboard scoreboard, int team, ScoreboardConfig config)
		{
			_scoreboard = scoreboard;
			_team = team;

			NineSlice.Flags = NineSliceFlags.None;
			AutoSize.AutoHeightMode = AutoSizeMode.GrowOnly;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			LayoutBox headerBox = new LayoutBox();
			headerBox.NineSlice.Flags = NineSliceFlags.None;
			headerBox.Height = config.TeamHeight;
			headerBox.DockMode = DockMode.Top;
			headerBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			headerBox.Children.WidgetPadding = new Vector2(COLUMN_PADDING, 0);
			DockedChildren.Add(headerBox);

			_teamNameLbl = new Label();
			_teamNameLbl.Width = config.NameWidth;
			_teamNameLbl.TextProvider = Strings.KeyStringFmt(config.KeyStringGroup + "/TeamFmt", team + 1);
			_teamNameLbl.TextRenderer.Font = config.Font;
			_teamNameLbl.TextRenderer.FontSize = config.TeamFontSize;
			_teamNameLbl.TextRenderer.FontStyle = FontStyle.Bold;
			_teamNameLbl.TextRenderer.HAlignment = config.NameAlignment;
			_teamNameLbl.TextRenderer.OversizeMode = OversizeMode.None;
			headerBox.AddChild(_teamNameLbl);

			_columnLabels = new Label[scoreboard._columns.Count];
			_columnValues = new float[scoreboard._columns.Count];
			for (int i = 0; i < _columnLabels.Length; i++)
			{
				headerBox.AddChild(scoreboard._columns[i].CreateCell(config, config.TeamFontSize, FontStyle.Bold, out Label valueLabel));
				_columnLabels[i] = valueLabel;
			}
		}

		public void Update()
		{
			// Italic is only ever added here, never removed, so a team shown as defeated stays
			// italic.
			bool playerDefeated = _scoreboard._data.IsTeamDefeated(_team);

			for (int i = 0; i < _columnLabels.Length; i++)
			{
				ColumnInfo column = _scoreboard._columns[i];
				Label valueLabel = _columnLabels[i];

				float val = column.GetValueForTeam(_team);
				_columnValues[i] = val;
				// Passes a default player ID, since team rows never look up ship textures.
				column.UpdateCell(valueLabel, val, true, default);

				if (playerDefeated)
					valueLabel.TextRenderer.FontStyle |= FontStyle.Italic;
			}

			if (playerDefeated)
				_teamNameLbl.TextRenderer.FontStyle |= FontStyle.Italic;
		}

		/// <summary>
		/// Used by Children.Sort; a team box always ranks before a player row, and any other object
		/// is cast to TeamBox.
		/// </summary>
		int IComparable.CompareTo(object? other)
		{
			if (other is PlayerRow)
				return -1;
			else
				return CompareTo((TeamBox)other!);
		}

		/// <summary>
		/// Compares column by column and lets the first differing column decide; for a descending
		/// score, 10 vs 7 gives 1, negated to -1, so 10 comes first.
		/// </summary>
		public int CompareTo(TeamBox? other)
		{
			for (int i = 0; i < _columnValues.Length; i++)
			{
				// Both arrays have the same length because both were sized from the shared
				// _columns list.
				int cmp = _columnValues[i].CompareTo(other!._columnValues[i]);
				if (cmp != 0)
				{
					if (_scoreboard._columns[i].SortAscending)
						return cmp;
					else
						return -cmp;
				}
			}
			return 0;
		}
	}

	/// <summary>
	/// One player's line: an optional click overlay, a status icon, the name, and one cell per
	/// column for non-observers.
	/// </summary>
	class PlayerRow : LayoutBox, IComparable, IComparable<PlayerRow>
	{
		readonly Scoreboard _scoreboard;
		readonly PlayerInfo _playerInfo;
		readonly Image? _hostImg;
		readonly Image? _latencyImg;
		readonly Image? _disconnectedImg;
		readonly Image? _waitingImg;
		readonly Label _nameLbl;
		/// <summary>
		/// Both arrays stay null for observer rows; Update and CompareTo check IsObserver before
		/// using them.
		/// </summary>
		readonly Label[]? _columnLabels;
		readonly float[] _columnValues;

		public PlayerRow(Scoreboard scoreboard, IScoreboardDataProvider data, PlayerInfo playerInfo, ScoreboardConfig config)
		{
			_scoreboard = scoreboard;
			_playerInfo = playerInfo;

			NineSlice.Flags = NineSliceFlags.None;
			AutoSize.AutoHeightMode = AutoSizeMode.GrowOnly;
			AutoSize.MinHeight = config.PlayerHeight;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			Children.WidgetPadding = new Vector2(COLUMN_PADDING, 0);

			float nameWidth = config.NameWidth;
			if (config.ShowTeams && !_playerInfo.IsObserver)
			{
				// Extra indentation for teams.
				Children.BorderPadding = new Borders(25, 0, 0, 0);
				// The name shrinks by the indent, so 200 becomes 175, and with latency icons shown
				// it becomes 175 - (28 + 5) = 142.
				nameWidth -= Children.BorderPadding.Left;
			}

			// Clickable widget.
			if (config.Interactive)
			{
				DynamicWidget clickableWidget = new DynamicWidget();
				clickableWidget.AnchorRect = AnchorPresets.Fill;
				// Fills the whole row without taking a slot in the left-to-right layout.
				clickableWidget.IgnoreInLayout = true;
				// Highlighted and pressed states copy the normal look before the normal state
				// loses its flags, then are hidden until the input state shows them.
				clickableWidget.StateHighlightedNineSlice.CopySettingsFrom(clickableWidget.StateNormalNineSlice);
				clickableWidget.StatePressedNineSlice.CopySettingsFrom(clickableWidget.StateNormalNineSlice);
				clickableWidget.StateNormalNineSlice.Flags = NineSliceFlags.None;
				clickableWidget.StateHighlightedNineSlice.Flags = NineSliceFlags.Highlight2;
				clickableWidget.StatePressedNineSlice.Flags = NineSliceFlags.Highlight2;
				clickableWidget.StateHighlightedNineSlice.SelfActive = false;
				clickableWidget.StatePressedNineSlice.SelfActive = false;
				clickableWidget.InputStateAudio.PressedSound = null;
				AddChild(clickableWidget);

				// The menu is attached only to other human players.
				if (!playerInfo.IsLocalPlayer && _playerInfo.IsHuman)
				{
					ContextMenu menu = new ContextMenu();

					// Mute.
					{
						MenuToggleItem muteToggle = menu.AddToggleItem(ToggleButton.Style.CheckBox, Strings.KeyString("LobbyScreen/Mute"), false, null);
						muteToggle.ToolTips.TextProvider = Strings.KeyString("LobbyScreen/MuteTip");
						// Starts from the saved mute list; OnMuted and OnUnmuted write changes
						// back.
						muteToggle.IsSelected = Settings.MutedPlayers.Contains(_playerInfo.MachineID);
						muteToggle.Selected += OnMuted;
						muteToggle.Deselected += OnUnmuted;
						muteToggle.CloseWhenClicked = false;
					}

					// Kick, ban.
					if (config.LocalPlayerIsHost)
					{
						menu.AddItem(Strings.KeyString("GameSetupScreen/KickPlayer"), null, OnKickPlayerClicked);
						menu.AddItem(Strings.KeyString("GameSetupScreen/BanPlayerHost"), null, OnBanPlayerHostClicked);
					}
					else
					{
						// Declared first so the lambda can capture it and read the toggle's
						// IsSelected when it fires.
						MenuToggleItem banToggle = null!;
						banToggle = menu.AddToggleItem(ToggleButton.Style.CheckBox, Strings.KeyString("GameSetupScreen/BanPlayerClient"), Settings.BannedPlayers.Contains(_playerInfo.MachineID), null,
								(object? sender, EventArgs e) =>
								{
									if (banToggle.IsSelected)
										Settings.BannedPlayers.Add(_playerInfo.MachineID);
									else
										Settings.BannedPlayers.Remove(_playerInfo.MachineID);
								});
					}

					// The alt-click input opens the menu near the cursor over the root widget.
					clickableWidget.ConfigureAltClick(Inputs.General.UIAltClick, (object? sender, EventArgs args) =>
					{
						menu.ShowNearCursor(Root);
					}, WidgetRules.Instance.RightClickCursor);
				}
			}

			// Latency.
			if (config.ShowLatency)
			{
				// Host, AI and human icons are exclusive; the waiting icon below is added for any
				// human, the host included.
				if (_playerInfo.IsHost)
				{
					_hostImg = new Image(GameApp.Rules.Menus.HostIcon);
					_hostImg.Width = config.PlayerHeight;
					_hostImg.ToolTips.TextProvider = Strings.KeyString("Multiplayer/Host");
					_hostImg.Sprite.ScaleMode = SpriteScaleMode.IntegerScale;
					AddChild(_hostImg);
				}
				else if (_playerInfo.IsAIPlayer)
				{
					Image aiIcon = new Image(GameApp.Rules.Menus.AiIcon);
					aiIcon.Width = config.PlayerHeight;
					aiIcon.ToolTips.TextProvider = Strings.KeyString("Multiplayer/AI");
					aiIcon.Sprite.ScaleMode = SpriteScaleMode.IntegerScale;
					AddChild(aiIcon);
				}
				else if (_playerInfo.IsHuman)
				{
					_latencyImg = new Image();
					_latencyImg.Width = config.PlayerHeight;
					_latencyImg.Sprite.ScaleMode = SpriteScaleMode.IntegerScale;
					AddChild(_latencyImg);

					_disconnectedImg = new Image(GameApp.Rules.Menus.DisconnectedIcon);
					_disconnectedImg.SelfActive = false;
					_disconnectedImg.Width = config.PlayerHeight;
					_disconnectedImg.ToolTips.TextProvider = Strings.KeyString("Multiplayer/Disconnected");
					_disconnectedImg.Sprite.ScaleMode = SpriteScaleMode.IntegerScale;
					AddChild(_disconnectedImg);
				}

				if (_playerInfo.IsHuman)
				{
					_waitingImg = new Image(GameApp.Rules.Menus.WaitingIcon);
					_waitingImg.SelfActive = false;
					_waitingImg.Width = config.PlayerHeight;
					_waitingImg.ToolTips.TextProvider = Strings.KeyString("Multiplayer/Waiting");
					_waitingImg.Sprite.ScaleMode = SpriteScaleMode.IntegerScale;
					AddChild(_waitingImg);
				}

				// Only one icon slot is reserved, because after Update the host, latency,
				// disconnected and waiting images are never active at the same time.
				nameWidth -= config.PlayerHeight + COLUMN_PADDING;
			}

			if (_playerInfo.IsObserver)
			{
				Image observerImage = new Image(GameApp.Rules.Menus.ObserverIcon);
				observerImage.Width = config.PlayerHeight;
				observerImage.ToolTips.TextProvider = Strings.KeyString("Multiplayer/Observer");
				observerImage.Sprite.ScaleMode = SpriteScaleMode.IntegerScale;
				AddChild(observerImage);

				nameWidth -= observerImage.Width + COLUMN_PADDING;
			}

			// Name.
			{
				_nameLbl = new Label();
				_nameLbl.Width = nameWidth;
				// Long names are shortened to fit the width computed above rather than wrapping.
				_nameLbl.AutoSize.AutoHeightMode = AutoSizeMode.Free;
				_nameLbl.Text = _playerInfo.Name;
				_nameLbl.TextRenderer.Font = config.Font;
				_nameLbl.TextRenderer.FontSize = config.PlayerFontSize;
				_nameLbl.TextRenderer.HAlignment = config.NameAlignment;
				_nameLbl.TextRenderer.OversizeMode = OversizeMode.Shorten;
				if (_playerInfo.Color.HasValue)
					_nameLbl.TextRenderer.Color = _playerInfo.Color.Value;
				AddChild(_nameLbl);
			}

			// Columns.
			if (!_playerInfo.IsObserver)
			{
				_columnLabels = new Label[scoreboard._columns.Count];
				_columnValues = new float[scoreboard._columns.Count];

				for (int i = 0; i < _columnLabels.Length; i++)
				{
					LayoutBox cell = scoreboard._columns[i].CreateCell(config, config.PlayerFontSize, FontStyle.Regular, out Label valueLabel);
					if (_playerInfo.Color.HasValue)
						valueLabel.TextRenderer.Color = _playerInfo.Color.Value;
					if (config.ShowTeams)
						valueLabel.TextRenderer.FontSize = 14;
					AddChild(cell);
					_columnLabels[i] = valueLabel;
				}
			}
		}

		public void Update()
		{
			if (_playerInfo.IsHuman)
			{
				// Connection icons are only refreshed with a BaseMPManager; with other managers
				// they keep their initial state.
				var netManager = _scoreboard._data.NetManager as BaseMPManager;
				if (netManager != null)
				{
					MPPlayer player = netManager.GetPlayer(_playerInfo.PlayerID);
					if (_waitingImg != null)
						_waitingImg.SelfActive = !player.HasLeftGame && player.IsDelayingGame;
					if (_disconnectedImg != null)
						_disconnectedImg.SelfActive = player.HasLeftGame;
					if (_hostImg != null)
						_hostImg.SelfActive = !player.IsDelayingGame;
					if (_latencyImg != null)
					{
						_latencyImg.SelfActive = !player.HasLeftGame && !player.IsDelayingGame;
						_latencyImg.Sprite.CopySpriteFrom(GameApp.Rules.Menus.GetLatencyLevel(player.Latency).Sprite);
						// The tooltip shows latency as whole milliseconds, truncated.
						_latencyImg.ToolTips.Text = Strings.FormatText("LobbyScreen/LatencyFmt", (int)player.Latency.Milliseconds);
					}
				}
			}

			// Observers are never checked for defeat and never turn italic.
			bool playerDefeated = !_playerInfo.IsObserver && _scoreboard._data.IsPlayerDefeated(_playerInfo.PlayerID);

			if (!_playerInfo.IsObserver)
			{
				for (int i = 0; i < _columnLabels!.Length; i++)
				{
					ColumnInfo column = _scoreboard._columns[i];
					Label valueLabel = _columnLabels[i];

					float val = column.GetValueForPlayer(_playerInfo.PlayerID);
					_columnValues![i] = val;
					column.UpdateCell(valueLabel, val, false, _playerInfo.PlayerID);

					if (playerDefeated)
						valueLabel.TextRenderer.FontStyle |= FontStyle.Italic;
				}
			}

			if (playerDefeated)
				_nameLbl.TextRenderer.FontStyle |= FontStyle.Italic;
		}

		int IComparable.CompareTo(object? other)
		{
			if (other is TeamBox)
				return 1;
			else
				return CompareTo((PlayerRow)other!);
		}

		/// <summary>
		/// Observer rows sort after every other row and tie with each other; the rest compare like
		/// TeamBox, column by column.
		/// </summary>
		public int CompareTo(PlayerRow? other)
		{
			if (_playerInfo.IsObserver)
				return other!._playerInfo.IsObserver ? 0 : 1;
			else if (other!._playerInfo.IsObserver)
				return -1;

			for (int i = 0; i < _columnValues.Length; i++)
			{
				int cmp = _columnValues[i].CompareTo(other._columnValues[i]);
				if (cmp != 0)
				{
					if (_scoreboard._columns[i].SortAscending)
						return cmp;
					else
						return -cmp;
				}
			}
			return 0;
		}

		void OnMuted(object? sender, EventArgs e)
		{
			Settings.MutedPlayers.Add(_playerInfo.MachineID);
		}

		void OnUnmuted(object? sender, EventArgs e)
		{
			Settings.MutedPlayers.Remove(_playerInfo.MachineID);
		}

		void OnKickPlayerClicked(object? sender, EventArgs e)
		{
			// Reachable only from menu items that are added when the local player is host.
			MPHostManager hostManager = (MPHostManager)_scoreboard._data.NetManager;
			hostManager.KickPlayer(_playerInfo.PlayerID);
		}

		/// <summary>
		/// Asks for confirmation first; only Button0 goes on to kick the player and add them to the
		/// saved ban list.
		/// </summary>
		async void OnBanPlayerHostClicked(object? sender, EventArgs e)
		{
			TwoButtonDialog.DialogResponse answer = await TwoButtonDialog.Show(Strings.GetText("GameSetupScreen/BanConfirmHost"), null, null);
			if (answer == TwoButtonDialog.DialogResponse.Button0)
			{
				// Passes nulls because the kick handler does not use its arguments.
				OnKickPlayerClicked(null, null);
				Settings.BannedPlayers.Add(_playerInfo.MachineID);
			}
		}
	}
}
