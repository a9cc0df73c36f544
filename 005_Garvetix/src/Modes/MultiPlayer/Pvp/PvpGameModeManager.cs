/*
 * Base manager for player-versus-player modes. It builds the galaxy map from a seeded generator,
 * assigns players to teams, creates the HUD for time, result, countdown, forfeit and scoreboards,
 * and tracks forfeits and defeats. Both constructors end in InitPlayersAndTeams, which fills the
 * Players and Teams lists that every count and defeat query walks. OnGameStarting builds the GUI,
 * and Update then refreshes those widgets. Once EndBattle marks the battle over, Update runs a
 * countdown and has a hosting net manager return to the setup screen. Subclasses supply the rules,
 * the string key group and the scoreboard columns, and may redefine defeat.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Color = Halfling.Graphics.Color;

namespace Garvetix.Modes.MultiPlayer.Pvp
{
	[ReflectiveSerialization(Explicit = true)]
	internal abstract class PvpGameModeManager : GameModeManager
	{
		/// <summary>
		/// The first five bits ask for widgets to be created, and the Disable bits remove existing
		/// HUD elements. All sets every bit, so it both creates every widget and removes every
		/// listed element.
		/// </summary>
		[Flags]
		protected enum GuiFeatures : uint
		{
			TimeRemaining = 1 << 0,
			VictoryDefeat = 1 << 1,
			NextGameCountdown = 1 << 2,
			Forfeit = 1 << 3,
			Scoreboard = 1 << 4,
			
			DisableMoney = 1 << 5,
			DisableFuel = 1 << 6,
			DisableMap = 1 << 7,
			DisableSpeed = 1 << 8,
			DisableBuild = 1 << 9,
			DisablePaint = 1 << 10,
			DisableRepair = 1 << 11,
			DisableCrew = 1 << 12,
			DisableShipEdit = 1 << 13,
			DisableShipSave = 1 << 14,
			DisableShipScreenshot = 1 << 15,

			All = uint.MaxValue
		}

		/// <summary>
		/// Seconds from the end of a battle until the host returns to the setup screen, counted
		/// against _battleEndTime in Update.
		/// </summary>
		private const float NEXT_GAME_SECONDS = 11.0F;

		protected LayoutBox _timeBox;
		private Label _timeRemainingLbl;
		private Label _victoryDefeatLbl;
		private Label _nextGameCountdownLbl;
		private Button _forfeitBtn;
		protected LayoutBox _scoreboardBox;
		private Scoreboard _scoreboard;
		private Scoreboard _playerboard;
		/// <summary>
		/// App clock time stamped by EndBattle; Update subtracts it from the current clock to drive
		/// the next-game countdown.
		/// </summary>
		private Time _battleEndTime;

		protected abstract PvpModeRules GetPvpModeRules();

		protected abstract string GetKeyStringGroup();

		/// <summary>
		/// Evaluated on every access through the abstract getter, so a subclass decides whether the
		/// rules object is shared or rebuilt.
		/// </summary>
		public PvpModeRules Rules => GetPvpModeRules();

		[Serialize]
		public PvpInit Init { get; private set; }

		/// <summary>
		/// Throws InvalidCastException if the simulation's mode is not a PvpSimModeManager.
		/// </summary>
		public PvpSimModeManager SimMode => (PvpSimModeManager)Sim.Mode;

		public override bool ShowTutorials => false;

		/// <summary>
		/// Player indices whose team is not -1, in ascending order, rebuilt by InitPlayersAndTeams
		/// rather than serialized.
		/// </summary>
		public ReadOnlyCollection<int> Players { get; private set; }
		/// <summary>
		/// Distinct team indices of the listed players, sorted ascending.
		/// </summary>
		public ReadOnlyCollection<int> Teams { get; private set; }

		public bool IsBattleEnded { get; private set; }

		[Serialize(ReadContentOnly = true)] private readonly HashSet<int> _forfeitedPlayers = new HashSet<int>();

		protected PvpGameModeManager(GameRoot game, PvpInit init) : base(game)
		{
			// Init must be set before InitPlayersAndTeams, which reads Init.Players and Init.Teams
			// through GetTeamIndex.
			if (init == null) throw new ArgumentNullException(nameof(init));
			Init = init;
			InitPlayersAndTeams();
		}

		[GenericConstructor]
		protected PvpGameModeManager(GenericSerialReader reader) : base(SerialState.CurrentOperation.GetCustomObject<GameRoot>())
		{
			// A nested operation exposes this manager as the custom object while its members are
			// read. Players and Teams are not serialized, so they are rebuilt from the restored
			// Init afterwards.
			using (var state = SerialState.BeginOperation())
			{
				state.SetCustomObject(this);
				reader.ReflectiveRead(this);
			}
			InitPlayersAndTeams();
		}

		public override MapRoot InitGalaxyMap(out MapNode initNode)
		{
			var mapRoot = new MapRoot(Game);
			// The map depends only on the rules' generator and Init.RandSeed, so the same PvpInit
			// feeds the generator the same random sequence.
			Rules.MapGenerator.Generate(mapRoot, new FastRand(Init.RandSeed));
			// The starting node is the map node nearest the origin.
			initNode = mapRoot.Nodes.GetNodeClosestTo(Vector2D.Zero);
			return mapRoot;
		}

		public override void OnGameStarting(bool loaded)
		{
			base.OnGameStarting(loaded);
			// Mode widgets are created after the base start-up work has run.
			CreateModeSpecificGui();
		}

		public override void Update()
		{
			// Each widget field stays null when its GuiFeatures bit was not requested, so every
			// use is null-checked.
			if (_timeRemainingLbl != null)
			{
				if (SimMode.TimeRemaining.HasValue)
				{
					// Dividing simulation time by ClockScale gives the time shown to players. For
					// example, 120 s of sim time at scale 2 shows 01:00. TimeSpan.Minutes wraps at
					// 60, so hours are not shown.
					var guiTimeRemaining = (TimeSpan)(SimMode.TimeRemaining.Value / Sim.ClockScale);
					_timeRemainingLbl.Text = $"{guiTimeRemaining.Minutes:00}:{guiTimeRemaining.Seconds:00}";
				}
				else
					_timeRemainingLbl.Text = "--";
			}
			if (_forfeitBtn != null)
				_forfeitBtn.SelfActive = !IsBattleEnded && Game.LocalPlayerState.Team != -1 && CanForfeit(Game.LocalPlayerIndex);
			if (_scoreboard != null)
			{
				// Visible while the scoreboard input is held or a subclass forces it, and updated
				// only while visible.
				_scoreboard.SelfActive = (InputButton)Inputs.Multiplayer.ShowScoreboard || ForceScoreboardDisplay();
				if (_scoreboard.SelfActive)
					_scoreboard.Update();
			}
			_playerboard?.Update();
			if (IsBattleEnded && _nextGameCountdownLbl != null)
			{
				// Example: 3.4 s after the battle ends, 11 - 3.4 = 7.6, the int cast gives 7, and
				// the label shows 7. Once 11 s have passed the value clamps to 0, and a host
				// manager sends everyone back to setup; on other net managers the cast yields null
				// and nothing happens.
				var nextGameTime = NEXT_GAME_SECONDS - (App.Clock.Time - _battleEndTime);
				nextGameTime = Mathx.Max((int)nextGameTime, 0f);
				_nextGameCountdownLbl.Text = Strings.FormatText($"{GetKeyStringGroup()}/NextGameCountdownFmt", (int)Mathx.Ceiling(nextGameTime));
				if (nextGameTime <= Time.Zero)
				{
					(Game.NetManager as MPHostManager)?.ReturnToGameSetupScreen(sendInput: false, terminating: false);
				}
			}
		}

		public override Color GetShipIndicatorColor(Ship ship)
		{
			switch (Settings.MPBlipColorMode)
			{
				// Each ship is tinted by its owning player's colour scheme.
				case MPBlipColorMode.RandomPerPlayer:
					return GetPlayerColor(ship.Metadata.PlayerIndex);
				case MPBlipColorMode.FriendAndFoe:
					// With the local player on a team, the base friend/foe colouring applies; a
					// local player on team -1 falls through to per-team colours.
					if (Game.LocalPlayerState.Team != -1)
						return base.GetShipIndicatorColor(ship);
					goto case MPBlipColorMode.RandomPerTeam;
				case MPBlipColorMode.RandomPerTeam:
					return GetTeamColor(ship.Metadata.Team);
				default:
					// Any blip colour mode not listed here throws.
					throw new ArgumentOutOfRangeException();
			}
		}

		public virtual Color GetPlayerColor(int playerIndex)
		{
			// Takes the roof base colour of the player's scheme, keeps its hue and saturation, and
			// forces the HSV value to 1 for full brightness.
			var rawColor = Rules.PlayerColorSchemes[SimMode.GetPlayerColorSchemeIndex(playerIndex)].RoofBaseColor;
			rawColor.ToHSV(out float hue, out float saturation, out float value);
			rawColor = Color.FromHSV(hue, saturation, 1.0F);
			return rawColor;
		}

		public virtual Color GetTeamColor(int team)
		{
			// Same brightness normalisation as GetPlayerColor, using the team's colour scheme.
			var rawColor = Rules.PlayerColorSchemes[SimMode.GetTeamColorSchemeIndex(team)].RoofBaseColor;
			rawColor.ToHSV(out float hue, out float saturation, out float value);
			rawColor = Color.FromHSV(hue, saturation, 1.0F);
			return rawColor;
		}

		public Color GetTeamUIColor(int team)
		{
			// A team index not in Teams, such as -1, gets the neutral colour.
			if (!Teams.Contains(team)) return Settings.GetCurrentNeutralColor();
			switch (Settings.MPBlipColorMode)
			{
				case MPBlipColorMode.FriendAndFoe:
					// The local player's own team uses the player colour and all other teams the
					// enemy colour. A local player on team -1 falls through to team colours, which
					// RandomPerPlayer also uses here.
					if (Game.LocalPlayerState.Team != -1)
					{
						if (team == Game.LocalPlayerState.Team)
							return Settings.GetCurrentPlayerColor();
						return Settings.GetCurrentEnemyColor();
					}
					goto case MPBlipColorMode.RandomPerPlayer;
				case MPBlipColorMode.RandomPerPlayer:
				case MPBlipColorMode.RandomPerTeam:
					return GetTeamColor(team);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public string GetPlayerName(int playerIndex)
		{
			// AI players are numbered by their order among AI entries only. For players [human,
			// AI, human, AI], index 3 has one AI before it and is named with 2.
			int CountPreviousAiPlayers()
			{
				int count = 0;
				for (int i = 0; i < playerIndex; ++i)
				{
					if (Init.Players[i].IsAIPlayer)
						++count;
				}
				return count;
			}

			if (playerIndex >= 0 && playerIndex < Init.Players.Count)
			{
				var mpInit = Init.Players[playerIndex];
				if (mpInit.IsAIPlayer)
					return Strings.FormatText("Multiplayer/AINameFmt", CountPreviousAiPlayers() + 1);
				return mpInit.Name;
			}
			// Indices outside Init.Players give null.
			return null;
		}

		public virtual int GetTeamIndex(int playerIndex)
		{
			// Team -1 is kept as is. With configured teams (Init.Teams > 0) the player's chosen
			// team is used; otherwise each player forms a team whose index equals its player
			// index.
			if (Init.Players[playerIndex].Team == -1)
				return -1;
			if (Init.Teams > 0)
				return Init.Players[playerIndex].Team;
			return playerIndex;
		}

		public ITextProvider GetTeamName(int team)
		{
			// If the number of players with the specified team index is 1, return just the name of that single player.
			if (Game.PlayerStates.Count(ps => ps.Team == team) == 1)
			{
				foreach (int playerIndex in Players)
				{
					if (Game.GetPlayerState(playerIndex).Team == team)
						return new SimpleTextProvider(GetPlayerName(playerIndex));
				}
				throw new Exception("Internal error.");
			}
			// Team numbers are shown 1-based, so team 0 is formatted with 1.
			return Strings.KeyStringFmt($"{GetKeyStringGroup()}/TeamFmt", team + 1);
		}

		public IEnumerable<PlayerState> GetPlayersOnTeam(int team)
		{
			// Evaluated lazily, so team membership is read at enumeration time.
			foreach (int playerIndex in Players)
			{
				var playerState = Game.GetPlayerState(playerIndex);
				if (playerState.Team == team)
					yield return playerState;
			}
		}

		public void EndBattle(int? winningTeam)
		{
			// A null winner leaves the list empty, which EndBattle reports as a tie.
			using (var winningTeams = TempList<int>.Alloc())
			{
				if (winningTeam.HasValue)
					winningTeams.Add(winningTeam.Value);
				// The pooled list is only read before EndBattle's first await, so returning it
				// when this call comes back is fine.
				EndBattle(winningTeams);
			}
		}

		/// <summary>
		/// async void: the caller resumes at the first await. The countdown label and the
		/// forfeit-button change only happen after the victory tweens finish.
		/// </summary>
		public async void EndBattle(List<int> winningTeams)
		{
			if (winningTeams == null) throw new ArgumentNullException(nameof(winningTeams));

			// Setting the flag and the end time together is what starts the countdown in Update.
			IsBattleEnded = true;
			_battleEndTime = App.Clock.Time;
			App.Audio.Play(Rules.GameEndSound, false);
			if (_victoryDefeatLbl != null)
			{
				// Exactly one winner names that team; zero or several winners show the tie text.
				if (winningTeams.Count == 1)
				{
					_victoryDefeatLbl.Text = Strings.FormatText($"{GetKeyStringGroup()}/WinnerFmt", GetTeamName(winningTeams[0]).Text);
					// The label is tinted good or bad only when the local player is on a team;
					// otherwise it keeps its default colour.
					if (Game.LocalPlayerState.Team != -1)
					{
						if (winningTeams.Contains(Game.LocalPlayerState.Team))
							_victoryDefeatLbl.TextRenderer.Color = WidgetRules.Instance.GoodTextColor;
						else
							_victoryDefeatLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
					}
				}
				else
				{
					_victoryDefeatLbl.Text = Strings.GetText($"{GetKeyStringGroup()}/TieGame");
				}
			}

			// The simulation is paused before the result animation starts.
			Sim.IsPaused = true;
			if (_victoryDefeatLbl != null)
			{
				_victoryDefeatLbl.SelfActive = true;
				await Task.WhenAll(
					_victoryDefeatLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.25F, Mathx.EaseIn),
					_victoryDefeatLbl.Animator.TweenScaleFrom(new Vector2D(3, 3), 0.5F, Mathx.EaseIn));
			}
			if (_nextGameCountdownLbl != null)
			{
				_nextGameCountdownLbl.SelfActive = true;
				_nextGameCountdownLbl.Animator.TweenColorFrom(Color.TransparentWhite, 1.0F, Mathx.EaseInOut);
			}
			if (_forfeitBtn != null)
				_forfeitBtn.SelfActive = false;
		}

		public override IAppState GetMatchResultsScreen()
		{
			if (_scoreboard != null)
			{
				var results = new MatchResultsDialog();
				// The live scoreboard moves from the HUD into the results dialog. Clearing the
				// field stops Update from driving it, and a second call returns null.
				_scoreboard.Unparent();
				_scoreboard.SelfActive = true;
				_scoreboard.Update();
				results.Box.AddChild(_scoreboard);
				_scoreboard = null;
				return results;
			}
			return null;
		}

		public virtual void OnPlayerForfeited(int playerIndex)
		{
			// Adding an index that is already present has no effect.
			_forfeitedPlayers.Add(playerIndex);
		}

		public bool CanForfeit(int playerIndex)
		{
			// A player may forfeit once, and not after being defeated by the subclass's rules.
			return !_forfeitedPlayers.Contains(playerIndex) && !IsPlayerDefeated(playerIndex);
		}

		public bool HasPlayerForfeited(int playerIndex)
		{
			return _forfeitedPlayers.Contains(playerIndex);
		}

		public virtual bool HasTeamForfeited(int team)
		{
			// A team with no listed players counts as forfeited, because the loop finds no one
			// still playing.
			foreach (int playerIndex in Players)
			{
				int playerTeam = Game.GetPlayerState(playerIndex).Team;
				if (playerTeam == team && !HasPlayerForfeited(playerIndex))
					return false;
			}
			return true;
		}

		public virtual bool IsPlayerDefeated(int playerIndex)
		{
			// By default only forfeiting defeats a player; subclasses add their own defeat
			// conditions.
			return HasPlayerForfeited(playerIndex);
		}

		public virtual bool IsTeamDefeated(int team)
		{
			// As with HasTeamForfeited, a team with no listed players counts as defeated.
			foreach (int playerIndex in Players)
			{
				int playerTeam = Game.GetPlayerState(playerIndex).Team;
				if (playerTeam == team && !IsPlayerDefeated(playerIndex))
					return false;
			}
			return true;
		}

		public int CountUndefeatedPlayers()
		{
			int count = 0;
			foreach (int playerIndex in Players)
			{
				if (!IsPlayerDefeated(playerIndex))
					++count;
			}
			return count;
		}

		public int CountUndefeatedTeams()
		{
			int count = 0;
			foreach (int team in Teams)
			{
				if (!IsTeamDefeated(team))
					++count;
			}
			return count;
		}

		public int CountPlayersOnTeam(int team, bool undefeated)
		{
			// With undefeated false, every listed player on the team is counted.
			return Players.Count(index => Game.GetPlayerState(index).Team == team && (!undefeated || !IsPlayerDefeated(index)));
		}

		public override bool AllowMPInput(MPInput mpInput)
		{
			if (mpInput == null) throw new ArgumentNullException(nameof(mpInput));
			// Forfeit inputs are always accepted in addition to whatever the base mode allows.
			return base.AllowMPInput(mpInput) || mpInput is MPForfeitInput;
		}

		private void InitPlayersAndTeams()
		{
			// The local index is set before team assignment; the loop writes a team into every
			// player state, including those on team -1.
			Game.LocalPlayerIndex = Init.LocalPlayerIndex;
			// The pooled set removes duplicate team indices, and the copied list is then sorted
			// for a stable order.
			using (var teams = TempHashSet<int>.Alloc())
			{
				var players = new List<int>();
				for (int i = 0; i < Init.Players.Count; ++i)
				{
					int team = GetTeamIndex(i);
					Game.GetPlayerState(i).Team = team;
					if (team != -1)
					{
						players.Add(i);
						teams.Add(team);
					}
				}
				Players = players.AsReadOnly();
				var teamsList = new List<int>(teams);
				teamsList.Sort();
				Teams = teamsList.AsReadOnly();
			}
		}

		protected virtual bool ForceScoreboardDisplay()
		{
			return false;
		}

		protected virtual void CreateModeSpecificGui()
		{
			// By default every widget is created and every listed HUD element is removed.
			CreateModeSpecificGui(GuiFeatures.All);
		}

		protected void CreateModeSpecificGui(GuiFeatures features)
		{
			if ((features & GuiFeatures.TimeRemaining) != 0)
			{
				_timeBox = new LayoutBox
				{
					AnchorRect = AnchorPresets.TopCenter,
					Y = 10F,
					AutoSize =
					{
						AutoWidthMode = AutoSizeMode.Contents,
						AutoHeightMode = AutoSizeMode.Contents,
						Anchor = new Vector2D(0.5F, 0.0F),
					},
					ToolTipDisplay = Game.Gui.ToolTipLabelBelow,
					Children = {LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal},
				};
				// The time box is centred at the top of the screen, 10 units down, and sized to
				// its contents.
				Game.Gui.RootWidget.AddChild(_timeBox);
				Game.Gui.IndicatorBlockers.Add(_timeBox);

				// Time remaining
				_timeRemainingLbl = new Label {Size = new Vector2D(76, 36)};
				_timeRemainingLbl.TextRenderer.FontSize = 24;
				// Tooltip and label texts are looked up under the subclass's key string group.
				_timeRemainingLbl.ToolTips.TextProvider = Strings.KeyString($"{GetKeyStringGroup()}/TimeRemainingTip");
				_timeBox.AddChild(_timeRemainingLbl);
			}

			if ((features & GuiFeatures.VictoryDefeat) != 0)
			{
				// Victory/Defeat
				_victoryDefeatLbl = new Label();
				_victoryDefeatLbl.TextRenderer.FontSize = 48;
				_victoryDefeatLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
				_victoryDefeatLbl.PercentileRect = new Rect(0, 0, 100, 100);
				_victoryDefeatLbl.SelfActive = false;
				Game.Gui.RootWidget.AddChild(_victoryDefeatLbl);
			}
			
			if ((features & GuiFeatures.NextGameCountdown) != 0)
			{
				// Next Game Countdown
				_nextGameCountdownLbl = new Label
				{
					SelfActive = false,
					AnchorRect = AnchorPresets.Center,
					Rect = new Rect(0, 30, 0, 0),
				};
				_nextGameCountdownLbl.TextRenderer.HAlignment = HAlignment.Center;
				_nextGameCountdownLbl.TextRenderer.VAlignment = VAlignment.Top;
				_nextGameCountdownLbl.TextRenderer.OversizeMode = OversizeMode.None;
				_nextGameCountdownLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
				Game.Gui.RootWidget.AddChild(_nextGameCountdownLbl);
			}

			if ((features & GuiFeatures.Forfeit) != 0)
			{
				// Forfeit
				_forfeitBtn = new Button();
				_forfeitBtn.TextProvider = Strings.KeyString($"{GetKeyStringGroup()}/Forfeit");
				_forfeitBtn.AutoSize.AutoWidthMode = AutoSizeMode.Contents;
				_forfeitBtn.AutoSize.WidthPadding = 20;
				// Clicking asks for confirmation before the forfeit input is sent.
				_forfeitBtn.Clicked += OnForfeitClicked;
				Game.Gui.MenuBar.AddChild(_forfeitBtn);
			}

			if ((features & GuiFeatures.Scoreboard) != 0)
			{
				// Scoreboard
				_scoreboardBox = new LayoutBox
				{
					NineSlice = {Flags = NineSliceFlags.None},
					AnchorRect = AnchorPresets.Center,
					AutoSize =
					{
						AutoWidthMode = AutoSizeMode.Contents,
						AutoHeightMode = AutoSizeMode.Contents,
						Anchor = new Vector2D(0.5F, 0.5F),
					},
					InputBlockMode = InputBlockMode.Block,
				};
				Game.Gui.RootWidget.AddChild(_scoreboardBox);
				// Team rows are shown only with configured teams, in which case player rows use a
				// smaller font and height.
				var scoreboardConfig = new Scoreboard.ScoreboardConfig(Init.Teams > 0, GetKeyStringGroup());
				GetScoreboardColumns(scoreboardConfig.Columns);
				scoreboardConfig.HeaderFontSize = 16;
				scoreboardConfig.TeamFontSize = 16;
				scoreboardConfig.PlayerFontSize = scoreboardConfig.ShowTeams ? 14 : 16;
				scoreboardConfig.HeaderHeight = 32;
				scoreboardConfig.TeamHeight = 32;
				scoreboardConfig.PlayerHeight = scoreboardConfig.ShowTeams ? 28 : 32;
				// Created hidden; Update shows it while the scoreboard input is held.
				_scoreboard = new Scoreboard(this, scoreboardConfig)
				{
					SelfActive = false,
					NineSlice = {Flags = NineSliceFlags.Vertical},
					DockedChildren = {BorderPadding = new Borders(10, 0, 10, 0)},
					InputBlockMode = InputBlockMode.Full,
				};
				_scoreboardBox.AddChild(_scoreboard);
			}

			// The player board is created whatever features were requested; it also lists
			// observers and latency, without column headers.
			var playerboardConfig = new Scoreboard.ScoreboardConfig(Init.Teams > 0, GetKeyStringGroup());
			GetPlayerboardColumns(playerboardConfig.Columns);
			playerboardConfig.ShowColumnHeaders = false;
			playerboardConfig.ShowObservers = true;
			playerboardConfig.ShowLatency = true;
			playerboardConfig.Font = WidgetRules.Instance.ShadowFont;
			playerboardConfig.HeaderFontSize = 14;
			playerboardConfig.TeamFontSize = 14;
			playerboardConfig.PlayerFontSize = 14;
			playerboardConfig.HeaderHeight = 20;
			playerboardConfig.TeamHeight = 20;
			playerboardConfig.PlayerHeight = 20;
			playerboardConfig.NameWidth = 175;
			playerboardConfig.ValueWidth = 75;
			playerboardConfig.ValueAlignment = HAlignment.Left;
			playerboardConfig.Interactive = true;
			
			_playerboard = new Scoreboard(this, playerboardConfig)
			{
				NineSlice = {Flags = NineSliceFlags.None},
				Location = new Vector2D(Game.Gui.MenuBar.Left, Game.Gui.MenuBar.Bottom + 10),
			};
			Game.Gui.RootWidget.AddChild(_playerboard);
			Game.Gui.IndicatorBlockers.Add(_playerboard);
			
			// The chat box is placed 10 units below the player board when this one-time callback
			// runs, not at creation time.
			Game.Gui.AddOneTimePreInputOrDrawCallback(gui =>
			{
				if (Game.NetManager is BaseMPManager netManager)
				{
					netManager.ChatBox.Location = new Vector2D(10, _playerboard.Bottom + 10);
				}
			}, Int32.MaxValue);

			// Each Disable bit detaches the matching existing HUD element from its parent.
			if ((features & GuiFeatures.DisableMoney) != 0)
				Game.Gui.PlayerMoneyLabel.Unparent();
			if ((features & GuiFeatures.DisableFuel) != 0)
				Game.Gui.PlayerFuelLabel.Unparent();
			if ((features & GuiFeatures.DisableMap) != 0)
				Game.Gui.GlobalGui.ToggleMapButton.Unparent();
			if ((features & GuiFeatures.DisableSpeed) != 0)
				Game.Gui.GameSpeedBar.Unparent();
			if ((features & GuiFeatures.DisableBuild) != 0)
				Game.Gui.ShipGui.BuildButton.Unparent();
			if ((features & GuiFeatures.DisablePaint) != 0)
				Game.Gui.ShipGui.PaintButton.Unparent();
			if ((features & GuiFeatures.DisableRepair) != 0)
				Game.Gui.ShipGui.RepairButton.Unparent();
			if ((features & GuiFeatures.DisableCrew) != 0)
				Game.Gui.ShipGui.CrewButton.Unparent();
			if ((features & GuiFeatures.DisableShipEdit) != 0)
				Game.Gui.ShipGui.ShipsCard.EditInfoButton.Unparent();
			if ((features & GuiFeatures.DisableShipSave) != 0)
				Game.Gui.ShipGui.ShipsCard.SaveButton.Unparent();
			if ((features & GuiFeatures.DisableShipScreenshot) != 0)
				Game.Gui.ShipGui.ShipsCard.ScreenshotMenu.Unparent();

			// With both the money and fuel labels removed, the miniview moves up to Y = 10.
			if ((features & (GuiFeatures.DisableMoney | GuiFeatures.DisableFuel)) == (GuiFeatures.DisableMoney | GuiFeatures.DisableFuel))
				Game.Gui.Miniview.Y = 10;
		}

		/// <summary>
		/// Default adds no scoreboard columns; subclasses append theirs.
		/// </summary>
		protected virtual void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
		{
		}

		/// <summary>
		/// Default adds no player board columns.
		/// </summary>
		protected virtual void GetPlayerboardColumns(List<Scoreboard.ColumnInfo> columns)
		{
		}

		private async void OnForfeitClicked(object sender, EventArgs e)
		{
			// Only the first dialog button confirms. The forfeit is not recorded here; an
			// MPForfeitInput is queued on the net manager, and AllowMPInput always accepts that
			// input.
			var result = await TwoButtonDialog.Show(Strings.GetText($"{GetKeyStringGroup()}/ForfeitConfirm"));
			if (result == TwoButtonDialog.DialogResponse.Button1)
			{
				Game.NetManager.EnqueueInput(new MPForfeitInput());
			}
		}
	}
}
