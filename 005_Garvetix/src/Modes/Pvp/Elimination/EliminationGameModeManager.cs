/*
 * Game-side manager for the elimination mode. It creates the matching sim manager, decides player
 * defeat, and builds the per-team strength bars and the scoreboard health column. Those widgets
 * read their values live from EliminationSimModeManager, which compares each team's and player's
 * present value with the totals recorded at start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Halfling.Gui;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Garvetix.Localization;
using Garvetix.Game.Gui;

namespace Garvetix.Modes.Pvp.Elimination
{
	[ReflectiveSerialization( Explicit = true ), SerialDerivedType( TypeName = "EliminationMode" )]
	class EliminationGameModeManager : PvpGameModeManager
	{
		public EliminationModeRules Rules => GameApp.Rules.EliminationMode;
		public new EliminationSimModeManager SimMode => (EliminationSimModeManager)Sim.Mode;
		public new EliminationInit Init => (EliminationInit)base.Init;


		public EliminationGameModeManager( GameRoot game, EliminationInit init )
			: base( game, init )
		{
		}

		[GenericConstructor]
		protected EliminationGameModeManager( GenericSerialReader reader )
			: base( reader )
		{
		}

		public override SimModeManager CreateSimMode( SimRoot sim, GalaxyMap.MapNode mapNode )
		{
			return new EliminationSimModeManager( sim );
		}

		public override bool IsPlayerDefeated( int playerIndex )
		{
			// A player is also defeated once no ship in the sim carries their player index; All
			// returns true on an empty ship list.
			return base.IsPlayerDefeated( playerIndex ) || Sim.Ships.All( s => s.Metadata.PlayerIndex != playerIndex );
		}

		protected override void CreateModeSpecificGui()
		{
			base.CreateModeSpecificGui();

			int teamIndex = 0;
			foreach( int team in Teams )
			{
				// Even slots fill right to left and odd ones left to right, so the paired bars on
				// either side of center mirror each other.
				HorizontalFillMode fillMode = teamIndex % 2 == 0 ? HorizontalFillMode.RightToLeft : HorizontalFillMode.LeftToRight;

				Rect rect;
				// More than two teams get 150-wide bars in rows of four. Slots 0 and 1 sit either
				// side of center (-200..-50 and 50..200), slots 2 and 3 further out (-360..-210
				// and 210..360), and each further row drops by 40. For example, team index 5 lands
				// at x 50, y 50. Two or fewer teams get 300-wide bars at -350..-50 and 50..350.
				if( Teams.Count > 2 )
				{
					float x;
					switch( teamIndex % 4 )
					{
						case 0: x = -200; break;
						case 1: x = 50; break;
						case 2: x = -360; break;
						case 3: x = 210; break;
						default: throw new Exception( "Internal error." );
					}
					float y = 10 + (teamIndex / 4)*40;

					rect = new Rect( x, y, 150, 15 );
				}
				else
				{
					switch( teamIndex % 2 )
					{
						case 0: rect = new Rect( -350, 10, 300, 20 ); break;
						case 1: rect = new Rect( 50, 10, 300, 20 ); break;
						default: throw new Exception( "Internal error." );
					}
				}

				CreateTeamHealthBar( team, rect, fillMode );

				teamIndex++;
			}
		}

		/// <summary>
		/// The bar rereads its fraction before every draw while active. With a destruction goal,
		/// the empty point moves to 1 - goal (goal 0.75 puts it at 0.25), which is the fraction
		/// where the sim stops counting a team as remaining. The fill color blends in HSVA from the
		/// zero-health to the full-health color by the same fraction.
		/// </summary>
		protected void CreateTeamHealthBar( int team, Rect rect, HorizontalFillMode fillMode )
		{
			var bar = new ProgressBar();
			bar.AnchorRect = AnchorPresets.TopCenter;
			bar.Rect = rect;
			bar.Fill.HorizontalFillMode = fillMode;
			bar.ProgressNineSlice.Flags = NineSliceFlags.ProportionalCenter;
			bar.ProgressNineSlice.CenterSprite.CopyFrom( null );
			bar.ToolTips.TextProvider = Strings.KeyString( GetKeyStringGroup() + "/TeamStrengthTip" );
			bar.ToolTipDisplay = Game.Gui.ToolTipLabelBelow;
			Game.Gui.RootWidget.AddChild( bar );
			Game.Gui.IndicatorBlockers.Add( bar );
			bar.BeforeDrawWhileActive( ( a, b ) =>
			{
				float fraction = SimMode.CalculateTeamValueFraction( team );
				bar.Value = fraction;
				bar.EmptyValue = Init.DestructionGoal > 0 ? 1 - Init.DestructionGoal : 0;
				bar.ProgressNineSlice.CenterSprite.VertexColor = Color.LerpHSVA( Rules.ZeroHealthColor, Rules.FullHealthColor, fraction );
			} );

			var teamNameLabel = new Label();
			teamNameLabel.AnchorRect = AnchorPresets.TopCenter;
			// The team name sits directly under the bar at the same width and grows in height to
			// fit its text.
			teamNameLabel.Rect = new Rect( rect.X, rect.Bottom, rect.Width, 0f );
			teamNameLabel.AutoSize.AutoHeightMode = AutoSizeMode.Resize;
			teamNameLabel.TextProvider = GetTeamName( team );
			teamNameLabel.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
			teamNameLabel.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
			teamNameLabel.TextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			Game.Gui.RootWidget.AddChild( teamNameLabel );
			Game.Gui.IndicatorBlockers.Add( teamNameLabel );
		}

		protected override void GetScoreboardColumns( List<Scoreboard.ColumnInfo> columns )
		{
			base.GetScoreboardColumns( columns );

			// Values show as truncated percents, e.g. 0.876 shows as 87%.
			columns.Add( new Scoreboard.ColumnInfo
			{
				Name = Strings.KeyString( GetKeyStringGroup() + "/Scoreboard/Health" ),
				GetValueForPlayer = playerID => SimMode.CalculatePlayerValueFraction( GetPlayerIndex( playerID ) ),
				GetValueForTeam = team => SimMode.CalculateTeamValueFraction( team ),
				FormatValue = value => ((int)(value * 100)).ToString() + "%",
			} );
		}

		protected sealed override PvpModeRules GetPvpModeRules()
		{
			return Rules;
		}

		protected override string GetKeyStringGroup()
		{
			return "EliminationMode";
		}
	}
}
