/*
 * Shows a capture point in the GUI as its owned or neutral icon, tinted with the team's UI colour.
 * Before each draw it compares the point's Team with the cached value and rebuilds the sprite only
 * when the team has changed.
 */
using Garvetix.Game;
using Garvetix.Simulation;
using Halfling.Gui;
using System;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
	class CapturePointIcon
		: Image
	{		
		private int _curTeam;

		//
		// Properties
		//

		public DominationModeRules Rules => GameApp.Rules.DominationMode;

		public GameRoot Game { get; }

		public SimRoot Sim => Game.Sim;

		public DominationGameModeManager GameMode => (DominationGameModeManager)Game.Mode;
		public DominationSimModeManager SimMode => (DominationSimModeManager)Sim.Mode;

		public CapturePoint CapturePoint { get; }

		//
		// Constructors
		//
		
		public CapturePointIcon(GameRoot game, CapturePoint cp)
			: base()
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			if (cp == null)
			{
				throw new ArgumentNullException("cp");
			}

			Game = game;
			CapturePoint = cp;

			PercentileHeight = 100f;
			AutoSize.AutoWidthMode = AutoSizeMode.Scale;
			Sprite.ScaleMode = SpriteScaleMode.Stretch;

			// Caching the team lets the per-draw check skip rebuilding the sprite while ownership
			// is unchanged.
			_curTeam = cp.Team;
			RefreshIcon();

			this.BeforeDrawWhileActive(OnUpdatingUIState);
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			if (CapturePoint.Team != _curTeam)
			{
				_curTeam = CapturePoint.Team;

				RefreshIcon();
			}
		}

		private void RefreshIcon()
		{
			if (_curTeam >= 0)
			{				
				// Team is -1 until capture completes, so a point still being taken keeps the
				// neutral icon.
				Sprite.CopySpriteFrom(CapturePoint.Rules.OwnedIcon);
			}
			else
			{
                Sprite.CopySpriteFrom(CapturePoint.Rules.NeutralIcon);				
			}

			// The colour lookup receives -1 for a neutral point as well, and the sprite's vertex
			// colour is multiplied by it.
			Sprite.VertexColor *= GameMode.GetTeamUIColor(_curTeam);
		}
    }
}
