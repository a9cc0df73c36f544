/*
 * Read-only query surface over a GameRoot. It reports which ship toolboxes are open, whether the
 * galaxy map is shown, the game mode type, the local player's money, tutorial progress, and which
 * part category the brush holds. Each query reads live state at call time and caches nothing.
 */
using System;
using Garvetix.Data;
using Garvetix.GalaxyMap;
using Garvetix.Game.SelectionStates;
using Garvetix.Modes;
using Garvetix.Modes.Bounty;
using Garvetix.Modes.Creative;
using Garvetix.Ships.Parts;
using Garvetix.Tutorials;
using Halfling.Gui;

namespace Garvetix.Game
{
	public class GameScriptAccess
	{
		private readonly GameRoot _game;

		/// <summary>
		/// The constructor is internal, so only code in this assembly can create one, and a null
		/// game is rejected here rather than on the first query.
		/// </summary>
		internal GameScriptAccess(GameRoot game)
		{
			if (game is null)
			{
				throw new ArgumentNullException(nameof(game));
			}
			_game = game;
		}

		public bool RepairUIOpen => _game.Gui.ShipGui.RepairToolbox.SelfActive;
		public bool BuildUIOpen => _game.Gui.ShipGui.BuildToolbox.SelfActive;
		public bool BlueprintsUIOpen => _game.Gui.ShipGui.BuildToolbox.IsEditingBlueprints;
		public bool PaintUIOpen => _game.Gui.ShipGui.PaintToolbox.SelfActive;
		public bool CrewUIOpen => _game.Gui.ShipGui.CrewToolbox.SelfActive;
		/// <summary>
		/// The map counts as open only once the display factor reaches 1, so a value of 0.5 reports
		/// false.
		/// </summary>
		public bool GalaxyMapOpen => _game.MapDisplayFactor >= 1;
		public bool IsBountyMode => _game.Mode is BountyGameModeManager;
		public bool IsCreativeMode => _game.Mode is CreativeGameModeManager;
		public int PlayerMoney => _game.LocalPlayerState.Money;
		public bool DirectControlEnabled => _game.Gui.ShipGui.ShipsCard.DirectControlEnabled;

		public bool HasSeenTutorial(string tutorialID)
		{
			// An ID with no stored state returns false, and a stored state returns true if either
			// the Seen or the Hidden flag is set.
			return Settings.TutorialPageStates.TryGetValue(tutorialID, out var state) && (state.HasFlag(TutorialPageState.Seen) || state.HasFlag(TutorialPageState.Hidden));
		}

		public bool HasPartCategoryInHand(string category)
		{
			// If the current selection state is not a PartBrushState, the as-cast yields null and
			// the method returns false.
			var state = _game.Gui.GetSelectionState(false) as PartBrushState;
			return state != null && state.Part.TypeCategories.Contains(new ID<PartCategory>(category));
		}
	}
}
