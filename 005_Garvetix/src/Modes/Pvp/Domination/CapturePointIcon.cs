/*
 * Shows a capture point in the GUI as an image that switches between the point's neutral and owned
 * sprites. The owner is cached in _curTeam and compared with CapturePoint.Team before each draw
 * while the widget is active. Sprite and tint are rebuilt only when ownership changes, and a point
 * still being captured reads as neutral.
 */
using System;
using Garvetix.Game;
using Garvetix.Simulation;
using Halfling.Gui;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Graphics;
using Garvetix.Game.Gui;

namespace Garvetix.Modes.Pvp.Domination
{
	partial class CapturePointIcon : Image
	{
		public DominationModeRules Rules => GameApp.Rules.DominationMode;
		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		public new DominationGameModeManager GameMode => (DominationGameModeManager)Game.Mode;
		public new DominationSimModeManager SimMode => (DominationSimModeManager)Sim.Mode;
		public CapturePoint CapturePoint { get; }


		public CapturePointIcon( GameRoot game, CapturePoint cp )
		{
			if( game == null ) throw new ArgumentNullException( "game" );
			if( cp == null ) throw new ArgumentNullException( "cp" );

			Game = game;
			CapturePoint = cp;

			// Takes the parent's full height and resizes its width to keep the sprite's aspect.
			PercentileHeight = 100;
			AutoSize.AutoWidthMode = AutoSizeMode.Resize;
			Sprite.ScaleMode = SpriteScaleMode.AspectFit;

			_curTeam = cp.Team;
			RefreshIcon();

			this.BeforeDrawWhileActive( OnUpdatingUIState );
		}

		private void OnUpdatingUIState( object sender, EventArgs e )
		{
			if( CapturePoint.Team != _curTeam )
			{
				_curTeam = CapturePoint.Team;
				RefreshIcon();
			}
		}

		/// <summary>
		/// Shows the point's neutral icon while nobody holds it, else its owned icon in the owning
		/// team's color.
		/// </summary>
		private void RefreshIcon()
		{
			if( _curTeam < 0 )
			{
				Sprite.CopySpriteFrom( CapturePoint.Rules.NeutralIcon );
				RenderSettings.ColorScale = Color.White;
			}
			else
			{
				Sprite.CopySpriteFrom( CapturePoint.Rules.OwnedIcon );
				RenderSettings.ColorScale = GameMode.GetTeamColor( _curTeam );
			}
		}

		/// <summary>
		/// The last owner seen, or -1 while the point is neutral.
		/// </summary>
		private int _curTeam;
	}
}
