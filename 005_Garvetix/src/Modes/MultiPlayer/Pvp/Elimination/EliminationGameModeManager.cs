/*
 * Provides the game-side logic for elimination mode. It creates the elimination simulation manager
 * and treats a player with no ships left as defeated. It also builds one health bar with a name
 * label per team and adds a health column to the scoreboard. Both the bars and the column read
 * live value fractions from EliminationSimModeManager, and the rules and key-string group feed the
 * shared PvP base.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Gui;
using Halfling;
using Garvetix.Game.Gui;

namespace Garvetix.Modes.MultiPlayer.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "EliminationMode")]
	class EliminationGameModeManager
		: PvpGameModeManager
	{
		//
		// Properties
		//

		public EliminationModeRules Rules => GameApp.Rules.EliminationMode;
		public EliminationSimModeManager SimMode => (EliminationSimModeManager)Sim.Mode;
		public new EliminationInit Init => (EliminationInit)base.Init;

		//
		// Constructors
		//

		public EliminationGameModeManager(GameRoot game, EliminationInit init) : base(game, init) { }

		[GenericConstructor]
		protected EliminationGameModeManager(GenericSerialReader reader) : base(reader) { }

		//
		// Startup
		//

		public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
			=> new EliminationSimModeManager(sim);

		//
		// State
		//

		public override bool IsPlayerDefeated(int playerIndex)
			=> base.IsPlayerDefeated(playerIndex)
			|| Sim.Ships.All(s => s.Metadata.PlayerIndex != playerIndex);

		//
		// GUI
		//

		protected override void CreateModeSpecificGui()
		{
			base.CreateModeSpecificGui();

			// i is the team's position. Even positions fill left to right and odd positions right
			// to left.
			int i = 0;
			foreach (int team in Teams)
			{
				var fillMode =
					i % 2 == 0 ?
					HorizontalFillMode.LeftToRight :
					HorizontalFillMode.RightToLeft;

				Rect rect;

				// With more than two teams, bars are laid out in groups of four x positions, with
				// a new row every 40 units. For example, i = 5 gives x = +50 and y = 50.
				if (Teams.Count > 2)
				{
					float x, y;

					switch (i % 4)
					{
						case 0:
							x = -200f;
							break;
						case 1:
							x = +50f;
							break;
						case 2:
							x = -360f;
							break;
						case 3:
							x = +210f;
							break;
						default:
							throw new Exception("Internal error.");
					}

					y = 10f + (i / 4) * 40f;

					rect = new Rect(x, y, 150f, 15f);
				}
				else
				{
					// With one or two teams, two 300-wide bars sit on either side of the top
					// centre.
					switch (i % 2)
					{
						case 0:
							rect = new Rect(-350f, 10f, 300f, 20f);
							break;
						case 1:
							rect = new Rect(+50f, 10f, 300f, 20f);
							break;
						default:
							throw new Exception("Internal error.");
					}
				}

				CreateTeamHealthBar(team, rect, fillMode);

				i++;
			}
		}

		protected void CreateTeamHealthBar(
			int team,
			Rect rect,
			HorizontalFillMode fillMode)
		{
			var bar = new ProgressBar();
			bar.AnchorRect = AnchorPresets.TopCenter;
			bar.Rect = rect;
			bar.Fill.HorizontalFillMode = fillMode;
			bar.ProgressNineSlice.Flags = NineSliceFlags.NoCenter;
			bar.ProgressNineSlice.CenterSprite.CopyFrom(null);
			bar.ToolTips.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/TeamStrengthTip");
			bar.ToolTipDisplay = Game.Gui.ToolTipLabelBelow;
			Game.Gui.RootWidget.AddChild(bar);
			Game.Gui.IndicatorBlockers.Add(bar);

			var label = new Label();
			label.AnchorRect = AnchorPresets.TopCenter;
			// The label spans the bar's width directly below it and sizes its own height.
			label.Rect = new Rect(rect.X, rect.Bottom, rect.Width, 0f);
			label.AutoSize.AutoHeightMode = AutoSizeMode.Scale;
			label.TextProvider = GetTeamName(team);
			label.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
			label.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Baseline;
			label.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
			Game.Gui.RootWidget.AddChild(label);
			Game.Gui.IndicatorBlockers.Add(label);

			bar.BeforeDrawWhileActive(
				(a, b) =>
				{
					// Read on every draw. With a DestructionGoal of 0.75, EmptyValue is 0.25. The
					// fill colour blends in HSV from ZeroHealthColor to FullHealthColor by the
					// current fraction.
					float currentFraction = SimMode.CalculateTeamValueFraction(team);

					bar.Value = currentFraction;
					bar.EmptyValue = Init.DestructionGoal > 0f ? 1f - Init.DestructionGoal : 0f;
					bar.ProgressNineSlice.CenterSprite.VertexColor = Halfling.Graphics.Color.LerpHSVA(
						Rules.ZeroHealthColor,
						Rules.FullHealthColor,
						currentFraction);
				});
		}

		protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
		{
			base.GetScoreboardColumns(columns);

			// Values are shown as truncated percentages, so 0.876 is shown as "87%".
			columns.Add(
				new Scoreboard.ColumnInfo
				{
					Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Health"),
					GetValueForPlayer = (int playerIndex) => SimMode.CalculatePlayerValueFraction(playerIndex),
					GetValueForTeam = (int team) => SimMode.CalculateTeamValueFraction(team),
					FormatValue = (float value) => ((int)(value * 100f)).ToString() + "%"
				});
		}

		//
		// PvP stuff
		//

		protected sealed override PvpModeRules GetPvpModeRules()
			=> Rules;

		protected override string GetKeyStringGroup()
			=> "EliminationMode";
	}
}
