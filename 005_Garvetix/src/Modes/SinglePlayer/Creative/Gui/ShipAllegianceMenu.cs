/*
 * Shows radio-style toggles that assign an owner to every currently selected ship: eight player
 * buttons for indices 0 to 7, then a separator and buttons for neutral (-1), barbarian (-2) and
 * junk (-3). Clicking a button writes its index into each selected ship's metadata. Before input
 * while the menu is active, each button's state is recomputed from the selection. Several buttons
 * can therefore show as selected when the selected ships have mixed owners, and none show when
 * nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Garvetix.Localization;
using Garvetix.Simulation;

namespace Garvetix.Modes.SinglePlayer.Creative.Gui
{
    internal class ShipAllegianceMenu : MenuSubCategory
    {
        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;
        
        /// <summary>
        /// Keyed by player index, and each index appears once, because Dictionary.Add throws on a
        /// duplicate key.
        /// </summary>
        private readonly Dictionary<int, MenuToggleItem> _playerButtons = new Dictionary<int, MenuToggleItem>();

        public ShipAllegianceMenu(GameRoot game)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            Game = game;
            
            TextProvider = Strings.KeyString("CreativeMode/Allegiance/Title");
            for (var playerIndex = 0; playerIndex < 8; playerIndex++)
            {
                // Labels are 1-based, so index 0 shows as player 1.
                AddAllegianceButton(
                    playerIndex,
                    Strings.KeyStringFmt("CreativeMode/Allegiance/PlayerIndexFmt", playerIndex + 1),
                    Strings.KeyStringFmt("CreativeMode/Allegiance/PlayerIndexTipFmt", playerIndex + 1));
            }

            AddSeparator();
            AddAllegianceButton(-1,
                Strings.KeyString("CreativeMode/Allegiance/Neutral"),
                Strings.KeyString("CreativeMode/Allegiance/NeutralTip"));
            AddAllegianceButton(-2,
                Strings.KeyString("CreativeMode/Allegiance/Barbarian"),
                Strings.KeyString("CreativeMode/Allegiance/BarbarianTip"));
            AddAllegianceButton(-3,
                Strings.KeyString("CreativeMode/Allegiance/Junk"),
                Strings.KeyString("CreativeMode/Allegiance/JunkTip"));

            this.BeforeInputWhileActive(OnUpdatingUIState);
        }

        private void AddAllegianceButton(int playerIndex, ITextProvider name, ITextProvider tip)
        {
            var button = AddToggleItem(ToggleButton.Style.RadioButton, name);
            button.ToolTips.TextProvider = tip;
            // The owner is applied on Clicked; with an empty selection the loop runs zero times
            // and nothing changes.
            button.Clicked += (_, _) =>
            {
                foreach (var ship in Sim.PlayerInput.SelectedShips)
                {
                    ship.Metadata.PlayerIndex = playerIndex;
                }
            };
            _playerButtons.Add(playerIndex, button);
        }
        
        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            foreach (var (playerIndex, button) in _playerButtons)
            {
                // Any returns false for an empty selection, which leaves every button unselected;
                // e.g. a selection of ships owned by players 0 and -2 selects both of those
                // buttons.
                button.IsSelected =
                    Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.PlayerIndex == playerIndex);
            }
        }
    }
}
