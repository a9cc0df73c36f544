/*
 * Lets the user choose which local player index the creative-mode game acts as, with one radio
 * button for all players and one for each of eight players. Button slot i stands for player index
 * i - 1, so slot 0 holds index -1. Selecting a button writes its index into the game's
 * LocalPlayerIndex. Before each frame's input, the buttons are re-synced from that property. After
 * input, the matching hotkeys mark their buttons selected.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes.SinglePlayer.Creative.Gui
{
    internal class PlayAsMenu : MenuSubCategory
    {
        private readonly GameRoot _game;
        /// <summary>
        /// Nine entries: slot 0 is the all-players button (player index -1), and slots 1 to 8 are
        /// players 0 to 7.
        /// </summary>
        private readonly MenuToggleItem[] _indexButtons;

        public PlayAsMenu(GameRoot game)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            _game = game;
            
            TextProvider = Strings.KeyString("CreativeMode/PlayAs/Title");
            ToolTips.TextProvider = Strings.KeyString("CreativeMode/PlayAs/Tip");

            _indexButtons = new MenuToggleItem[9];
            // Runs from -1 to 7 so the all-players button comes first; the +1 shifts each index
            // into the array, e.g. player 3 goes to slot 4.
            for (var playerIndex = -1; playerIndex < 8; playerIndex++)
            {
                _indexButtons[playerIndex + 1] = CreateIndexButton(playerIndex);
                MenuBox.AddChild(_indexButtons[playerIndex + 1]);
            }
            
            Components.Add(WidgetFader.ShowWhenMapHidden(game, true, true, new Halfling.Geometry.Vector2D(0, -50)));
            
            // Syncing runs before input, so the buttons already reflect LocalPlayerIndex when
            // clicks and hotkeys are handled.
            BeforeFrameInput += OnUpdatingUIState;
            AfterFrameInput += OnHandlingHotkeys;
        }

        /// <summary>
        /// A negative index makes the all-players button; other labels show a 1-based number, so
        /// index 0 reads as player 1.
        /// </summary>
        private MenuToggleItem CreateIndexButton(int localPlayerIndex)
        {
            var button = new MenuToggleItem(ToggleButton.Style.RadioButton)
            {
                TextProvider = 
                    localPlayerIndex < 0 ?
                        Strings.KeyString("CreativeMode/PlayAs/AllPlayers") :
                        Strings.KeyStringFmt("CreativeMode/PlayAs/PlayerIndexFmt", localPlayerIndex + 1),
                ToolTips =
                {
                    TextProvider = localPlayerIndex >= 0 ?
                        Strings.KeyStringFmt("CreativeMode/PlayAs/PlayerIndexTipFmt", localPlayerIndex + 1) :
                        Strings.KeyStringFmt("CreativeMode/PlayAs/AllPlayersTipFmt", localPlayerIndex + 1),
                }
            };
            // The captured index is what gets written back, so the all-players button sets
            // LocalPlayerIndex to -1.
            button.Selected += (_, _) =>
            {
                _game.LocalPlayerIndex = localPlayerIndex;
            };
            return button;
        }
        
        private void OnHandlingHotkeys(object sender, EventArgs e)
        {
            for (var i = 0; i < _indexButtons.Length; i++)
            {
                var button = _indexButtons[i];
                // Slot 0 uses the all-players hotkey, and slot i uses PlayAs[i - 1], so PlayAs
                // needs at least eight entries.
                var hotkey =
                    i == 0 ?
                        Inputs.CreativeMode.PlayAsAllPlayers :
                        Inputs.CreativeMode.PlayAs[i - 1];
                // Only buttons that currently accept input react to their hotkey.
                if (button.IsInputActive && hotkey.WasPressed)
                {
                    button.IsSelected = true;
                }
            }
        }

        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            for (var i = -1; i < 8; i++)
            {
                // One button ends up selected when LocalPlayerIndex is in -1..7; any other value
                // leaves all nine unselected.
                _indexButtons[i + 1].IsSelected = _game.LocalPlayerIndex == i;
            }
        }
    }
}
