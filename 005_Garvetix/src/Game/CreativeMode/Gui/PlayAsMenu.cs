/*
 * Menu of five radio buttons that choose which local player the creative-mode user acts as,
 * including an all-players option. Clicks and hotkeys select a button, and selecting a button
 * writes its index to PlayerState.LocalPlayerIndex. Before input on each active frame, the buttons
 * are re-synced from that index, so the displayed choice always follows the stored state.
 */
using System;
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Gui;

namespace Garvetix.Game.CreativeMode.Gui {
	class PlayAsMenu : MenuSubCategory {
		readonly GameRoot _game;
		readonly MenuToggleItem[] _indexButtons;

		public PlayAsMenu(GameRoot game) {
			if (game == null) throw new ArgumentNullException("game");
			_game = game;
			TextProvider = Strings.KeyString("CreativeMode/PlayAs/Title");
			ToolTips.TextProvider = Strings.KeyString("CreativeMode/PlayAs/Tip");

			_indexButtons = new MenuToggleItem[5];
			// Loop index -1 means all players. Slot i + 1 holds index i, so slot 0 is all players
			// and slots 1 to 4 are player indices 0 to 3.
			for (int i = -1; i < 4; i++) {
				_indexButtons[i + 1] = CreateIndexButton(i);
				MenuBox.AddChild(_indexButtons[i + 1]);
			}

			Components.Add(WidgetFader.ShowWhenMapHidden(game, true, true, new Halfling.Geometry.Vector2D(0, -50)));
			this.BeforeInputWhileActive(OnUpdatingUIState);
			this.AfterInputWhileActive(OnHandlingHotkeys);
		}

		MenuToggleItem CreateIndexButton(int localPlayerIndex) {
			var btn = new MenuToggleItem(ToggleButton.Style.RadioStateful) {
				TextProvider = localPlayerIndex < 0 ? Strings.KeyString("CreativeMode/PlayAs/AllPlayers") : Strings.KeyStringFmt("CreativeMode/PlayAs/PlayerIndexFmt", localPlayerIndex + 1),
				ToolTips = {
					TextProvider = localPlayerIndex >= 0 
						? Strings.KeyStringFmt("CreativeMode/PlayAs/PlayerIndexTipFmt", localPlayerIndex + 1)
						: Strings.KeyStringFmt("CreativeMode/PlayAs/AllPlayersTipFmt", localPlayerIndex + 1),
				}
			};
			btn.Selected += (a, b) => { _game.PlayerState.LocalPlayerIndex = localPlayerIndex; };
			return btn;
		}

		void OnHandlingHotkeys(object sender, EventArgs e) {
			for (int i = 0; i < _indexButtons.Length; i++) {
				var btn = _indexButtons[i];
				// Slot 0 uses the all-players hotkey, and slot i uses PlayAs[i - 1]. For example,
				// slot 2 uses PlayAs[1] for player index 1.
				var inputBtn = i == 0 ? Inputs.CreativeMode.PlayAsAllPlayers : Inputs.CreativeMode.PlayAs[i - 1];
				if (btn.IsInputEnabled && inputBtn.WasPressed) {
					btn.IsSelected = true;
				}
			}
		}

		/// <summary>
		/// Exactly one button ends up selected when LocalPlayerIndex is between -1 and 3; any other
		/// value leaves all five unselected.
		/// </summary>
		void OnUpdatingUIState(object sender, EventArgs e) {
			for (int i = -1; i < 4; i++) {
				_indexButtons[i + 1].IsSelected = _game.PlayerState.LocalPlayerIndex == i;
			}
		}
	}
}
