/*
 * Menu that shows and sets the allegiance of the currently selected ships. There is one radio
 * button per player index 0 to 3, plus neutral, barbarian and junk buttons keyed by negative
 * indices. Clicking a button writes its index to every selected ship's metadata. Before input on
 * each active frame, each button is marked selected when any selected ship has that allegiance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.ObjectText;

namespace Garvetix.Game.CreativeMode.Gui {
	class ShipAllegianceMenu : MenuSubCategory {
		// Fields

		readonly Dictionary<int, MenuToggleItem> _playerButtons = new Dictionary<int, MenuToggleItem>();


		// Lifetime

		public ShipAllegianceMenu(GameRoot game) {
			if (game == null) throw new ArgumentNullException("game");
			this.Game = game;
			TextProvider = Strings.KeyString("CreativeMode/Allegiance/Title");

			for (int playerIndex = 0; playerIndex < 4; playerIndex++) {
				AddAllegianceButton(
					playerIndex,
					Strings.KeyStringFmt("CreativeMode/Allegiance/PlayerIndexFmt", playerIndex + 1),
					Strings.KeyStringFmt("CreativeMode/Allegiance/PlayerIndexTipFmt", playerIndex + 1)
				);
			}
			AddSeparator();
			// Non-player allegiances use negative keys: -1 neutral, -2 barbarian, -3 junk.
			AddAllegianceButton(-1, Strings.KeyString("CreativeMode/Allegiance/Neutral"), Strings.KeyString("CreativeMode/Allegiance/NeutralTip"));
			AddAllegianceButton(-2, Strings.KeyString("CreativeMode/Allegiance/Barbarian"), Strings.KeyString("CreativeMode/Allegiance/BarbarianTip"));
			AddAllegianceButton(-3, Strings.KeyString("CreativeMode/Allegiance/Junk"), Strings.KeyString("CreativeMode/Allegiance/JunkTip"));
			this.BeforeInputWhileActive(OnUpdatingUIState);
		}

		void AddAllegianceButton(int playerIndex, ITextProvider name, ITextProvider tip) {
			var btn = AddToggleItem(ToggleButton.Style.RadioStateful, name, false, null);
			btn.ToolTips.TextProvider = tip;
			// Every ship in the current selection is reassigned; with nothing selected, the click
			// changes nothing.
			btn.Clicked += (a, b) => {
				foreach(var ship in Sim.PlayerInput.SelectedShips) {
					ship.Metadata.PlayerIndex = playerIndex;
				}
			};
			// Dictionary.Add throws on a duplicate key, so each allegiance index may have only one
			// button.
			_playerButtons.Add(playerIndex, btn);
		}

		void OnUpdatingUIState(object sender, EventArgs e) {
			foreach(var kv in _playerButtons) {
				int playerIndex = kv.Key;
				var btn = kv.Value;
				// Several buttons can be selected together. A selection mixing player 0 ships and
				// junk lights both the first player button and the junk button; an empty selection
				// lights none.
				btn.IsSelected = Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.PlayerIndex == playerIndex);
			}
		}



		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;


	}
}
