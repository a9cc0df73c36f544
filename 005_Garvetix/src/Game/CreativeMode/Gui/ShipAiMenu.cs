/*
 * Builds the "AI" submenu for the selected ships: one "none" checkbox and one checkbox per entry
 * in the game's ship AI rules. Clicking a checkbox sets the AI on every selected ship. Before each
 * input pass while the menu is active, the check marks are refreshed from the current selection.
 */
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Simulation;
using Halfling.Gui;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.CreativeMode.Gui
{
    internal class ShipAiMenu : MenuSubCategory
    {
        /// <summary>
        /// Checked when any selected ship has no AI; clicking it removes the AI from every selected
        /// ship.
        /// </summary>
        readonly MenuToggleItem _noneButton;
        /// <summary>
        /// One checkbox per AI rules entry; UserData holds the rules object, which
        /// OnUpdatingUIState compares against each ship's AI rules.
        /// </summary>
        readonly List<MenuToggleItem> _aiButtons = new List<MenuToggleItem>();

        public GameRoot Game { get; }

        public SimRoot Sim => Game.Sim;

        public Dictionary<string, ShipAIRules> Rules => GameApp.Rules.ShipAIs;

        public ShipAiMenu(GameRoot game)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            Game = game;

            TextProvider = "CreativeMode/Ai/Title".KeyString();

            _noneButton = AddToggleItem(ToggleButton.Style.Checkbox, "CreativeMode/Ai/None".KeyString(), false);
            _noneButton.Clicked += (a, b) =>
            {
                foreach (var ship in Sim.PlayerInput.SelectedShips)
                {
                    ship.AI = null;
                }
            };

            AddSeparator();
            foreach (var aiEntry in Rules)
            {
                var key = aiEntry.Key;
                var ai = aiEntry.Value;
                var button = AddToggleItem(ToggleButton.Style.Checkbox, key);
                button.UserData = ai;
                button.ToolTips.TextProvider = "CreativeMode/Ai/TipFmt".KeyStringFmt(key);
                button.Clicked += (a, b) =>
                {
                    foreach (var ship in Sim.PlayerInput.SelectedShips)
                    {
                        // CreateAI is called once per ship, so each selected ship gets its own AI
                        // object rather than sharing one.
                        ship.AI = ai.CreateAI();
                    }
                };
                _aiButtons.Add(button);
            }

            this.BeforeInputWhileActive(OnUpdatingUIState);
        }

        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            // Uses Any rather than All, so a mixed selection checks several boxes at once; for
            // example, two selected ships with different AIs check both of those boxes.
            _noneButton.IsSelected = Sim.PlayerInput.SelectedShips.Any(ship => ship.AI == null);
            foreach (var item in _aiButtons)
            {
                // Compares each ship's AI rules with the checkbox's UserData, matching rules
                // objects taken from GameApp.Rules.ShipAIs.
                item.IsSelected = Sim.PlayerInput.SelectedShips.Any(ship => ship.AI?.Rules == item.UserData);
            }
        }
    }
}
