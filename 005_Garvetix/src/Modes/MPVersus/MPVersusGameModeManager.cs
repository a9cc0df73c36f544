/*
 * Runs a multiplayer versus battle between two teams: it builds the map, spawns each player's
 * ships from the setup data and renders a head-up display with team strength bars, a timer and the
 * result. FinishInitNewGame places every fleet and records each team's starting value. Update then
 * compares live team value against that baseline each frame to decide when the battle ends. The
 * battle-end path shows the result, pauses the simulation and, on the host, returns everyone to
 * game setup after a countdown. OnAboutToStart runs when the game is pushed and labels the teams
 * and paints ships by the chosen colour mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.MPVersus
{
	[SerialDerivedType(TypeName = "MPVersusMode")]
	class MPVersusGameModeManager : GameModeManager
	{
		/// <summary>
		/// Setup data, read only while a new game is being built; FinishInitNewGame clears it once
		/// the ships are placed.
		/// </summary>
		private MPVersusInit _init;
		/// <summary>
		/// Fraction of starting value a team may fall to before it loses; a destruction goal of
		/// 0.75 gives 0.25, and a goal of 0 gives 1, which turns the check off.
		/// </summary>
		[Serialize]
		private readonly float _healthGoal;
		/// <summary>
		/// Starting total value of teams 0 and 1, used as the denominator for the strength bars.
		/// </summary>
		[Serialize]
		private readonly int[] _initTeamValues = new int[2];
		[Serialize]
		private readonly Dictionary<int, string> _playerNames = new Dictionary<int, string>();
		public MPVersusModeRules Rules => GameApp.Rules.VersusMode;
		public override bool ShowTutorials => false;
		[Serialize]
		private Circle? _perimeter;
		public Circle? Perimeter => _perimeter;

		/// <summary>
		/// Shuffled indexes into the player colour schemes, indexed by player index, so each player
		/// gets a distinct scheme.
		/// </summary>
		[Serialize]
		private List<int> _colorSchemeIndexes;

		private Label _timeRemainingLbl;
		private ProgressBar _team0Bar, _team1Bar;
		private Label _team0Lbl, _team1Lbl;
		private Label _resultLbl, _nextGameCountdownLbl;
		private Button _exitBtn;
		private Button _forfeitBtn;

		private bool _battleEnded;
		/// <summary>
		/// App clock time at which the battle ended, the start of the next-game countdown.
		/// </summary>
		private Time _battleEndTime;
		private const float NEXT_GAME_SECONDS = 11f;

		public MPVersusGameModeManager(GameRoot game, MPVersusInit init)
			: base(game)
		{
			_init = init;

			_healthGoal = 1 - init.DestructionGoal;
			CreateModeSpecificGui(Game.Gui);

			game.Pushing += OnAboutToStart;
		}
		[GenericConstructor]
		protected MPVersusGameModeManager(GenericSerialReader reader)
			: base(SerialState.CurrentOperation.GetCustomObject<GameRoot>())
		{
			// The operation exposes this instance to nested reads before the reflective field
			// read; the GUI is built afterwards and the Pushing handler is reattached.
			using (var operation = SerialState.BeginOperation())
			{
				operation.SetCustomObject(this);
				reader.ReflectiveRead(this);
			}
			// _init intentionally left unset
			CreateModeSpecificGui(Game.Gui);

			Game.Pushing += OnAboutToStart;
		}
		public override MapRoot InitGalaxyMap(out MapNode initNode)
		{
			var mapRoot = new MapRoot(Game);
			// The map comes from the shared random seed, so the same init data yields the same
			// map.
			Rules.MapGenerator.Generate(mapRoot, new FastRand(_init.RandSeed));
			initNode = mapRoot.Nodes.GetNodeClosestTo(Vector2D.Zero);
			return mapRoot;
		}
		public override void FinishInitNewGame()
		{
			// Reseeding first ties the colour shuffle and every ship seed drawn below to the init
			// seed alone.
			Sim.Rand.Reseed(_init.RandSeed);
			Sim.ClockScale = _init.GameSpeed;
			Sim.Clock.ScaleFactor = _init.GameSpeed;

			_colorSchemeIndexes = Enumerable.Range(0, Rules.PlayerColorSchemes.Length).ToList();
			new FastRand(Sim.Rand.UInt64()).RandomizeOrder(_colorSchemeIndexes);

			var teamY = new Dictionary<int, float>();
			var ships = new List<(Ship, int)>();
			for (int i = 0; i < _init.Players.Count; i++)
			{
				MPPlayerInit player = _init.Players[i];
				Game.Teams[i] = player.Team;
				_playerNames[i] = player.Name;

				foreach ((byte[] shipBytes, string filename) in player.Ships)
				{
					Ship ship;
					using (var stream = new MemoryStream(shipBytes))
						ship = Ship.Load(stream, filename, i, false, false, false, new ulong?(Sim.Rand.UInt64()));

					int team = Game.GetPlayerTeam(ship.Metadata.PlayerIndex);
					// Teams sit on either side of the origin: with a fleet distance of 1000, team
					// 0 is at x = -500 and team 1 at x = 500.
					float x = team * _init.FleetDistance - _init.FleetDistance / 2;
					// Running y offset of each team's column; it starts at 0 for a team's first
					// ship.
					teamY.TryGetValue(team, out float y);
					y += ship.Parts.BoundingRadius;
					// The ship is turned against its own flight direction, and team 1 is turned a
					// further 180 degrees so the fleets face each other.
					ship.WorldRotation = (Direction)(-(float)ship.FlightDirection) + Angle.OneEighty * team;
					ship.WorldCenter = new Vector2D(x, y);
					// Ships stack downward: a ship of radius 20 sits at y = 20 and leaves the
					// offset at 20 + 20 + gap, so the next ship's edge starts one gap below it.
					teamY[team] = y + ship.Parts.BoundingRadius + Rules.DistBetweenTeamShips;

					if (_init.InitToMax)
						ship.InitializeToMax();

					ships.Add((ship, team));

					if (player.IsAIPlayer)
						ship.AI = GameApp.Rules.ShipAIs[player.AIType].CreateAI();
				}
			}

			foreach ((Ship ship, int team) in ships)
			{
				// Center each team's column of ships vertically
				float teamYSum = teamY[team] - Rules.DistBetweenTeamShips;
				var worldCenter = ship.WorldCenter;
				worldCenter.Y -= teamYSum / 2;
				ship.WorldCenter = worldCenter;

				// Register ship to sim
				Sim.Ships.Add(ship);

				// Make ship not drift apart by moving to current location
				var moveCommand = new MoveCommand(ship, Sim.AllocGlobalCommandID(),
					ship.Physics.WorldCenter);
				ship.Commands.EnqueueCommand(moveCommand, setTargetNow: true);
			}

			// A perimeter distance of zero means no perimeter. Otherwise the radius is the
			// farthest ship edge from the origin plus that distance.
			if (!_init.PerimeterDistance.Equals(0f))
			{
				float radius = 0;
				foreach ((Ship ai, int team) in ships)
					radius = Mathx.Max(ai.WorldLocation.DistanceTo(Vector2D.Zero) + ai.Parts.BoundingRadius, radius);
				radius += _init.PerimeterDistance;
				_perimeter = new Circle(Vector2D.Zero, radius);
			}

			// dereference
			_init = null;

			// Runs after every ship is in the simulation, so the baseline counts the whole fleet;
			// only teams 0 and 1 are recorded.
			for (int i = 0; i < 2; i++)
			{
				_initTeamValues[i] = CalculateTeamValue(i);
			}
		}
		public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
		{
			return new MPVersusSimModeManager(sim, _init.TimeLimit, _init.FogOfWar);
		}
		public override void Update()
		{
			var mode = (MPVersusSimModeManager)Sim.Mode;
			if (mode.TimeRemaining != null)
			{
				// Only the minute and second components are shown, so 125 seconds reads as 02:05.
				TimeSpan time = (TimeSpan)mode.TimeRemaining.Value;
				_timeRemainingLbl.Text = $"{time.Minutes:00}:{time.Seconds:00}";
			}
			else
			{
				_timeRemainingLbl.Text = "--";
			}

			float team0Health = CalculateTeamValueFraction(0), team1Health = CalculateTeamValueFraction(1);
			_team0Bar.Value = team0Health;
			// The bar's empty point sits at the loss threshold, so it empties as a team nears
			// defeat; with no goal the empty point is 0.
			_team0Bar.EmptyValue = _healthGoal < 1 ? _healthGoal : 0;
			_team0Bar.ProgressNineSlice.CenterSprite.VertexColor = Color.LerpHSVA(Rules.ZeroHealthColor, Rules.FullHealthColor, team0Health);
			_team1Bar.Value = team1Health;
			_team1Bar.EmptyValue = _healthGoal < 1 ? _healthGoal : 0;
			_team1Bar.ProgressNineSlice.CenterSprite.VertexColor = Color.LerpHSVA(Rules.ZeroHealthColor, Rules.FullHealthColor, team1Health);

			// Forfeit is offered only while the local player still has ships.
			_forfeitBtn.SelfActive = Sim.Ships.LocalPlayerShips.Any();

			if (!_battleEnded)
			{
				// The battle ends when the goal is active and either team is at or below it, or
				// when a time limit exists and has run out. The flag makes this fire once.
				if (_healthGoal < 1 && (team0Health <= _healthGoal || team1Health <= _healthGoal) ||
					mode.TimeRemaining != null && mode.TimeRemaining.Value <= 0)
				{
					EndBattle(team0Health, team1Health);
				}
			}

			if (_battleEnded)
			{
				// Seconds left, truncated to an int and held at zero or above: 3.4 seconds elapsed
				// leaves 7.6, shown as 7; 10.5 elapsed leaves 0.5, which truncates to 0 and
				// triggers the return.
				Time nextGameIn = Mathx.Max((int)(float)(NEXT_GAME_SECONDS - (App.Clock.Time - _battleEndTime)), 0);
				_nextGameCountdownLbl.Text = Strings.FormatText("Multiplayer/NextGameCountdownFmt",
					(int)Mathx.Ceiling(nextGameIn));
				if (nextGameIn <= 0)
				{
					(Game.NetManager as MPHostManager)?.ReturnToGameSetupScreen();
				}
			}

		}

		public override Color GetShipIndicatorColor(Ship ship)
		{
			// In friend-and-foe mode a spectator sees team 0 and team 1 in the player and enemy
			// colours, and a participant gets the base colouring. Spectator ships on any other
			// team fall through to the per-player scheme.
			if (Settings.MPBlipColorMode == MPBlipColorMode.FriendAndFoe)
			{
				if (Game.PlayerState.LocalPlayerTeam == -1)
				{
					switch (ship.Metadata.Team)
					{
						case 0: return Settings.GetCurrentPlayerColor();
						case 1: return Settings.GetCurrentEnemyColor();
						default: break;
					}
				}
				else
				{
					return base.GetShipIndicatorColor(ship);
				}
			}

			int playerIndex = ship.Metadata.PlayerIndex;
			Color col = Rules.PlayerColorSchemes[_colorSchemeIndexes[playerIndex]].RoofBaseColor;
			// Full alpha, whatever the scheme's roof colour holds.
			col.A = 1;
			return col;
		}

		public string GetPlayerName(int playerIndex)
		{
			// Returns null for an index with no recorded name.
			_playerNames.TryGetValue(playerIndex, out string name);
			return name;
		}

		private void OnAboutToStart(object sender, EventArgs e)
		{
			// Setup team strength display
			if (Game.Teams.Values.Count(t => t == 0) == 1)
				_team0Lbl.Text = _playerNames.First(kvp => Game.GetPlayerTeam(kvp.Key) == 0).Value;
			else
				_team0Lbl.TextProvider = Strings.KeyStringFmt("Multiplayer/TeamFmt", 1);
			if (Game.Teams.Values.Count(t => t == 1) == 1)
				_team1Lbl.Text = _playerNames.First(kvp => Game.GetPlayerTeam(kvp.Key) == 1).Value;
			else
				_team1Lbl.TextProvider = Strings.KeyStringFmt("Multiplayer/TeamFmt", 2);

			// Setup player ship colors
			switch (Settings.MPShipColorMode)
			{
				case MPShipColorMode.RandomPerPlayer:
					foreach (Ship ship in Sim.Ships)
					{
						int playerIndex = ship.Metadata.PlayerIndex;
						// Ships whose player index has no shuffled scheme keep their loaded paint.
						if (playerIndex >= 0 && playerIndex < _colorSchemeIndexes.Count)
						{
							PaintScheme colorScheme = Rules.PlayerColorSchemes[_colorSchemeIndexes[playerIndex]];
							ship.Metadata.SetPaintScheme(colorScheme);
						}
					}
					break;
				case MPShipColorMode.FriendAndFoe:
					foreach (Ship ship in Sim.Ships)
					{
						// A spectator sees team 0 in the local scheme and team 1 in the friendly
						// scheme, and ships on other teams are skipped.
						if (Game.PlayerState.LocalPlayerTeam == -1)
						{
							switch (ship.Metadata.Team)
							{
								case 0:
									ship.Metadata.SetPaintScheme(Rules.LocalPlayerColorScheme); break;
								case 1: 
									ship.Metadata.SetPaintScheme(Rules.FriendlyPlayerColorScheme); break;
								default: continue;
							}
						}
						else
						{
							// A participant sees their own ships, teammates and opponents in three
							// schemes. Ships with a negative team keep their paint.
							if (ship.Metadata.PlayerIndex == Game.PlayerState.LocalPlayerIndex)
								ship.Metadata.SetPaintScheme(Rules.LocalPlayerColorScheme);
							else if (ship.Metadata.Team == Game.PlayerState.LocalPlayerTeam)
								ship.Metadata.SetPaintScheme(Rules.FriendlyPlayerColorScheme);
							else if (ship.Metadata.Team >= 0)
								ship.Metadata.SetPaintScheme(Rules.EnemyPlayerColorScheme);
						}
					}
					break;
				case MPShipColorMode.Original: break;
				default: throw new ArgumentOutOfRangeException();
			}
		}

		private async void EndBattle(float team0Health, float team1Health)
		{
			_battleEnded = true;
			_battleEndTime = App.Clock.Time;
			App.Audio.Play(Rules.GameEndSound);
			int winner;
			// Higher remaining fraction wins; equal fractions are a tie, coded as -1.
			if (team0Health > team1Health) winner = 0;
			else if (team1Health > team0Health) winner = 1;
			else winner = -1;
			// A spectator has no side, so they always see the tie text.
			if (winner == -1 || Game.PlayerState.LocalPlayerTeam == -1)
				_resultLbl.TextProvider = Strings.KeyString("Multiplayer/TieGame");
			else if (winner == Game.PlayerState.LocalPlayerTeam)
			{
				_resultLbl.TextProvider = Strings.KeyString("Multiplayer/Victory");
				_resultLbl.TextRenderer.Color = WidgetRules.Instance.GoodTextColor;
			}
			else
			{
				_resultLbl.TextProvider = Strings.KeyString("Multiplayer/Defeat");
				_resultLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
			}

			// Freeze game
			Sim.Paused = true;
			// Clearing the local player index after pausing leaves the local player with no ships
			// of their own.
			Game.PlayerState.LocalPlayerIndex = -1;

			_resultLbl.SelfActive = true;
			// The exit button and the countdown appear only after the result label has finished
			// fading and scaling in.
			await Task.WhenAll(new[]
			{
				_resultLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.25f, Mathx.EaseIn),
				_resultLbl.Animator.TweenScaleFrom(new Vector2D(3,3), .5f, Mathx.EaseIn)
			});

			_exitBtn.SelfActive = true;
			_exitBtn.Animator.TweenColorFrom(Color.TransparentWhite, 1, Mathx.EaseInOut);

			_nextGameCountdownLbl.SelfActive = true;
			_nextGameCountdownLbl.Animator.TweenColorFrom(Color.TransparentWhite, 1, Mathx.EaseInOut);
			
			_forfeitBtn.SelfActive = false;
		}

		private void CreateModeSpecificGui(GameGui guiRoot)
		{
			var timeRemainingBox = new SimpleBox();
			{
			timeRemainingBox.AnchorRect = AnchorPresets.TopCenter;
			timeRemainingBox.Rect = new Rect(-40, 10, 80, 40);
			timeRemainingBox.ToolTips.TextProvider = Strings.KeyString("Multiplayer/TimeRemainingTip");
			timeRemainingBox.ToolTipDisplay = guiRoot.ToolTipLabelBelow;
			guiRoot.RootWidget.AddChild(timeRemainingBox);

			_timeRemainingLbl = new Label()
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				TextRenderer = {FontSize = 24},
			};
			timeRemainingBox.AddChild(_timeRemainingLbl);
			}

			// The two bars sit left and right of the top-center timer. Team 0 fills left to right
			// toward the center, and team 1 keeps the bar's default fill.
			_team0Bar = new ProgressBar
			{
				AnchorRect = AnchorPresets.TopCenter,
				Rect = new Rect(-350, 10, 300, 20),
				Fill =
				{
					HorizontalFillMode = HorizontalFillMode.LeftToRight
				},
				ProgressNineSlice =
				{
					Flags = NineSliceFlags.Invisible
				}
			};
			_team0Bar.ProgressNineSlice.CenterSprite.CopyFrom(null);
			_team0Bar.ToolTips.TextProvider = Strings.KeyStringFmt("Multiplayer/TeamStrengthTipFmt", 1);
			_team0Bar.ToolTipDisplay = guiRoot.ToolTipLabelBelow;
			guiRoot.RootWidget.AddChild(_team0Bar);

			_team1Bar = new ProgressBar
			{
				AnchorRect = AnchorPresets.TopCenter,
				Rect = new Rect(50, 10, 300, 20),
				ProgressNineSlice =
				{
					Flags = NineSliceFlags.Invisible
				}
			};
			_team1Bar.ProgressNineSlice.CenterSprite.CopyFrom(null);
			_team1Bar.ToolTips.TextProvider = Strings.KeyStringFmt("Multiplayer/TeamStrengthTipFmt", 2);
			_team1Bar.ToolTipDisplay = guiRoot.ToolTipLabelBelow;
			guiRoot.RootWidget.AddChild(_team1Bar);

			// The name labels sit just below their bars, using the same horizontal extents.
			_team0Lbl = new Label
			{
				AnchorRect = AnchorPresets.TopCenter,
				Rect = new Rect(-350, 30, 300, 0),
				TextRenderer =
				{
					HAlignment = HAlignment.Center,
					VAlignment = VAlignment.Top,
					Font = WidgetRules.Instance.ShadowFont
				}
			};
			guiRoot.RootWidget.AddChild(_team0Lbl);

			_team1Lbl = new Label
			{
				AnchorRect = AnchorPresets.TopCenter,
				Rect = new Rect(50, 30, 300, 0),
				TextRenderer =
				{
					HAlignment = HAlignment.Center,
					VAlignment = VAlignment.Top,
					Font = WidgetRules.Instance.ShadowFont
				}
			};
			guiRoot.RootWidget.AddChild(_team1Lbl);

			_resultLbl = new Label
			{
				TextRenderer =
				{
					FontSize = 48,
					Font = WidgetRules.Instance.ShadowFont
				},
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false
			};
			guiRoot.RootWidget.AddChild(_resultLbl);

			_nextGameCountdownLbl = new Label()
			{
				SelfActive = false,
				AnchorRect = AnchorPresets.Center,
				Rect = new Rect(0, 30, 0, 0),
				TextRenderer =
				{
					HAlignment = HAlignment.Center,
					VAlignment = VAlignment.Top,
					OversizeMode = OversizeMode.Visible,
					Font = WidgetRules.Instance.ShadowFont
				}
			};
			guiRoot.RootWidget.AddChild(_nextGameCountdownLbl);

			_exitBtn = new Button()
			{
				SelfActive = false,
				AnchorRect = AnchorPresets.Center,
				Rect = new Rect(-70, 64, 140, 40),
				TextProvider = Strings.KeyString("Multiplayer/ExitGame"),
				StateNormalTextRenderer =
				{
					Font = WidgetRules.Instance.ShadowFont
				},
				StateHighlightedTextRenderer =
				{
					Font = WidgetRules.Instance.ShadowFont
				},
				StatePressedTextRenderer =
				{
					Font = WidgetRules.Instance.ShadowFont
				},
				StateDisabledTextRenderer =
				{
					Font = WidgetRules.Instance.ShadowFont
				},
			};
			_exitBtn.Clicked += OnExitGameClicked;
			guiRoot.RootWidget.AddChild(_exitBtn);

			_forfeitBtn = new Button()
			{
				TextProvider = Strings.KeyString("Multiplayer/Forfeit"),
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.GrowToFit,
					WidthPadding = 20,
				},
			};
			_forfeitBtn.Clicked += OnForfeitClicked;
			guiRoot.MenuBar.AddChild(_forfeitBtn);

			// Economy, map, speed and ship-editing controls are detached because this mode does
			// not use them; the minimap moves up to stay near the top.
			guiRoot.PlayerMoneyLabel.Unparent();
			guiRoot.PlayerFuelLabel.Unparent();

			guiRoot.GlobalGui.ToggleMapButton.Unparent();
			guiRoot.GameSpeedBar.Unparent();

			guiRoot.ShipGui.BuildButton.Unparent();
			guiRoot.ShipGui.PaintButton.Unparent();
			guiRoot.ShipGui.RepairButton.Unparent();
			guiRoot.ShipGui.CrewButton.Unparent();
			guiRoot.ShipGui.ShipInfoCard.RenameButton.Unparent();
			guiRoot.ShipGui.ShipInfoCard.SaveButton.Unparent();
			guiRoot.ShipGui.ShipInfoCard.ScreenshotMenu.Unparent();

			guiRoot.Miniview.Y = 10;
		}

		/// <summary>
		/// Sums the physical value of significant ships on the team; destroyed or insignificant
		/// ships stop counting, which lowers the team's strength.
		/// </summary>
		private int CalculateTeamValue(int team)
		{
			int sum = 0;
			foreach (Ship ship in Sim.Ships)
			{
				if (ship.Metadata.Team == team && ship.IsSignificant)
				{
					sum += ship.TotalPhysicalValue;
				}
			}

			return sum;
		}

		private float CalculateTeamValueFraction(int team)
		{
			float sum = CalculateTeamValue(team);
			// Yields 1 at the start and falls toward 0 as value is lost.
			return sum / _initTeamValues[team];
		}

		private void OnExitGameClicked(object sender, EventArgs e)
		{
			App.Director.PopState(Game);
		}

		/// <summary>
		/// After confirmation, the forfeit is sent as a networked input through the net manager
		/// rather than applied locally.
		/// </summary>
		private async void OnForfeitClicked(object sender, EventArgs e)
		{
			TwoButtonDialog.DialogResponse response = await TwoButtonDialog.Show(Strings.GetText("Multiplayer/ForfeitConfirm"));
			if (response == TwoButtonDialog.DialogResponse.Positive)
				Game.NetManager.EnqueueInput(new MPForfeitInput());
		}
	}
}
