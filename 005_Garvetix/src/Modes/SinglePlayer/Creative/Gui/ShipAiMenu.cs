/*
 * Builds a creative-mode menu of toggles that set the AI of the player's selected ships. One
 * toggle clears the AI; each other toggle comes from a ship AI rule marked available in creative
 * mode and installs that rule's AI. While the menu is active, a hook run before input marks every
 * toggle used by any selected ship, so a mixed selection lights several at once.
 */
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Garvetix.Ships.AI;
using Garvetix.Simulation;
using Halfling.Gui;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.SinglePlayer.Creative.Gui
{
    class ShipAiMenu : MenuSubCategory
    {
        public GameRoot Game { get; }


        public SimRoot Sim => Game.Sim;


        public Dictionary<string, ShipAIRules> Rules => GameApp.Rules.ShipAIs;


        readonly MenuToggleItem _noneButton;
        readonly List<MenuToggleItem> _aiButtons = new List<MenuToggleItem>();


        public ShipAiMenu(GameRoot game)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));

            Game = game;
            TextProvider = Strings.KeyString("CreativeMode/Ai/Title");

            _noneButton = AddToggleItem(ToggleButton.Style.MenuForeground, Strings.KeyString("CreativeMode/Ai/None"));
            _noneButton.Clicked += (a, b) =>
            {
                foreach (var ship in Sim.PlayerInput.SelectedShips)
                {
                    ship.AI = null;
                }
            };

            AddSeparator();

            foreach (var ai in Rules.Values.Where(ai2 => ai2.IsAvailableInCreativeMode))
            {
                var button = AddToggleItem(ToggleButton.Style.MenuForeground, ai.NameKey.Text);
                // Stores the rule on the button so OnUpdatingUIState can match ships back to it.
                button.UserData = ai;
                button.ToolTips.TextProvider = Strings.KeyStringFmt("CreativeMode/Ai/TipFmt", ai.NameKey.Text);
                button.Clicked += (a, b) =>
                {
                    foreach (var ship in Sim.PlayerInput.SelectedShips)
                    {
                        // CreateAI is called once per ship, not once per click.
                        ship.AI = ai.CreateAI();
                    }
                };
                _aiButtons.Add(button);
            }

            this.BeforeInputWhileActive(OnUpdatingUIState);
        }


        void OnUpdatingUIState(object sender, EventArgs e)
        {
            _noneButton.IsSelected = Sim.PlayerInput.SelectedShips.Any(ship => ship.AI == null);
            foreach (var item in _aiButtons)
            {
                // Ships without an AI give null here and match no rule button; they light the none
                // button instead.
                item.IsSelected = Sim.PlayerInput.SelectedShips.Any(ship => ship.AI?.Rules == item.UserData);
            }
        }
    }
}
