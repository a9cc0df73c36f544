/*
 * Builds a new-game dialog with one tab per game-mode configuration panel, found by reflection and
 * ordered by its attribute's sort order, plus start and cancel buttons docked at the bottom.
 * Selecting a tab stores its panel in _selectedMode. The start button's input state follows that
 * panel's CanStartNewGame and is updated again whenever any panel reports a change. Starting saves
 * the mode's ID as the default, closes the dialog, raises StartingNewGame, then pushes the game
 * state the panel creates.
 */
using System;
using System.Linq;
using System.Reflection;
using Garvetix.Localization;
using Garvetix.Modes;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;

namespace Garvetix.Menus
{
    class NewGameDialog : DialogBase
    {
        public event EventHandler<EventArgs> StartingNewGame;

        /// <summary>
        /// Read without checks at the end of the constructor and in the okay handler, so a tab must
        /// be selected by the end of the loop.
        /// </summary>
        GameModeConfigGui _selectedMode;

        public NewGameDialog()
        {
            AddDropTarget(ToolTipDisplay = new ToolTipLabel());

            var tabBox = new TabBox
            {
                AnchorRect = AnchorPresets.Center,
                Rect = Rect.FromEdges(-275, -250, 250, 275),
                TabsListBox = { Children = { BorderPadding = new Borders(10), WidgetPadding = new Vector2D(10, 10) } }
            };
            AddChild(tabBox);
            var bottomDockedBox = new SimpleBox
            {
                DockMode = DockMode.Bottom,
                Height = 60,
                NineSlice =
                {
                    Flags = NineSliceFlags.TintCenter
                },
                Children =
                {
                    BorderPadding = new Borders(10)
                }
            };
            tabBox.DockedChildren.Insert(0, bottomDockedBox);
            var okayBtn = new Button(WidgetRules.Instance.OkayButton)
            {
                PercentileRect = new Rect(0, 0, 50, 100),
                Right = -5,
                TextProvider = Strings.KeyString("NewGame/StartNewGame"),
            };
            okayBtn.Clicked += OnOkayClicked;
            bottomDockedBox.AddChild(okayBtn);
            var cancelBtn = new Button
            {
                PercentileRect = new Rect(50, 0, 50, 100),
                Left = 5,
                TextProvider = Strings.KeyString("Misc/Cancel")
            };
            cancelBtn.Clicked += OnCancelClicked;
            bottomDockedBox.AddChild(cancelBtn);
            var types = Util.GetTypesWithAttribute<GameModeConfigAttribute>(typeof(GameModeConfigGui));
            // Ascending SortOrder sets tab order; for example, sort orders 2, 0 and 1 yield tabs
            // in the order 0, 1, 2.
            foreach ((var type, var attr) in types.OrderBy(m => m.Item2.SortOrder))
            {
                var configGui = (GameModeConfigGui)Activator.CreateInstance(type);
                tabBox.AddTab(attr.NameKey, configGui, out var tabItem);
                // I shouldn't have to do this, styling shouldn't get lost when setting SelectedTextRenderer.
                tabItem.StateNormalTextRenderer.FontSize =
                    tabItem.StateHighlightedTextRenderer.FontSize =
                        tabItem.StatePressedTextRenderer.FontSize =
                            tabItem.StateDisabledTextRenderer.FontSize =
                                tabItem.SelectedTextRenderer.FontSize = 18;

                tabItem.Selected += (_, __) =>
                {
                    _selectedMode = configGui;
                    okayBtn.SelfInputActive = _selectedMode.CanStartNewGame;
                };
                if (Settings.DefaultGameMode == attr.ID) tabItem.IsSelected = true;
                if (tabItem.IsSelected) _selectedMode = configGui;

                // Reads _selectedMode rather than configGui, so a refresh from any panel
                // re-evaluates the button against the currently selected tab.
                configGui.CanStartNewGameRefreshed += (_, __) =>
                {
                    okayBtn.SelfInputActive = _selectedMode.CanStartNewGame;
                };
            }
            okayBtn.SelfInputActive = _selectedMode.CanStartNewGame;

            WidgetRules.AddDialogTweens(this);
        }

        void OnOkayClicked(object sender, EventArgs e)
        {
            Settings.DefaultGameMode = _selectedMode.GetType().GetCustomAttribute<GameModeConfigAttribute>().ID;
            // Pops this dialog before the game state is pushed, so StartingNewGame subscribers run
            // between the two.
            App.Director.PopState(this);
            StartingNewGame?.Invoke(this, EventArgs.Empty);
            App.Director.PushState(_selectedMode.CreateGame());
            App.Clock.ResetThisFrameElapsedTime();
        }

        void OnCancelClicked(object sender, EventArgs e)
        {
            App.Director.PopState(this);
        }
    }
}
