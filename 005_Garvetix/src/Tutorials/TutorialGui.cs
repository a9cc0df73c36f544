/*
 * Builds the in-game "How to play" strip: a scrolling box with a bold header and one entry per
 * tutorial page that is currently visible. OnUpdatingUIState, subscribed to gameGui's
 * BeforeFrameInput event, re-evaluates every page against the running game, adds entries for pages
 * that became visible and drops those that stopped being visible. The page-to-entry dictionary and
 * the shared selection manager are the state kept between calls. The box deactivates itself when
 * it has no entries or when tutorials are switched off.
 */
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Selection;
using Halfling.Graphics.RenderTrees;
using Garvetix.Game;
using Halfling.Pooling;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Game.Gui;
using Halfling.Timing;

namespace Garvetix.Tutorials
{
    class TutorialGui : ScrollBox, IDisposable
    {
        private readonly GameRoot _game;

        /// <summary>
        /// Maps each page to its entry so a page never gets two entries and a vanished page's entry
        /// can be found again for removal.
        /// </summary>
        private readonly Dictionary<TutorialPageRules, TutorialWindowItem> _tutorialButtons = new Dictionary<TutorialPageRules, TutorialWindowItem>();
        /// <summary>
        /// Shared by all entries; MinSelected 0 and MaxSelected 1 allow at most one selected entry,
        /// or none.
        /// </summary>
        private readonly SelectionManager _selectionManager = new SelectionManager { MinSelected = 0, MaxSelected = 1 };

        public TutorialRules Rules => GameApp.Rules.Tutorials;

        public TutorialGui(GameRoot game, GameGui gameGui)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            if (gameGui == null)
                throw new ArgumentNullException(nameof(gameGui));

            _game = game;

            Name                             = nameof(TutorialGui);
            NineSlice.Flags                  = NineSliceFlags.None;
            Children.LayoutAlgorithm         = LayoutAlgorithms.StretchTopToBottom;
            Children.WidgetPadding           = new Vector2(5, 5);
            Children.BorderPadding           = new Borders(0, 0, 5, 0);
            AutoSize.AutoWidthMode           = AutoSizeMode.MinSetMaxSet;
            AutoSize.AutoHeightMode          = AutoSizeMode.MinSetMaxSet;
            // Height grows with content up to 128; beyond that the vertical scroll bar, set to
            // show when needed, takes over.
            AutoSize.MaxHeight               = 128;
            AutoSize.Bounds                  = gameGui.ShipGui.TutorialBoundsProvider;
            InputBlockMode                   = InputBlockMode.ThisWidget;
            RenderSettings.PerformanceMode   = RenderPerformanceMode.OutputSmaller;
            ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
            ScrollBarController.ShowVertical = ScrollBarShowMode.WhenNeeded;
            HorizontalScrollBar.SelfActive    = false;
            VerticalScrollBar.SelfActive      = false;
            VerticalScrollBar.RenderSettings.TransformAnchor = new Vector2(0, 0);
            DockedChildren.ClipChildren      = false;

            Label label = new Label
            {
                DockMode                            = DockMode.Top,
                TextProvider                        = Strings.KeyString("Tutorials/HowToPlay"),
                TextRenderer =
                {
                    FontSize                        = 20,
                    FontStyle                       = Halfling.Graphics.Text.FontStyle.Bold,
                    HAlignment                      = Halfling.Graphics.Text.HAlignment.Left,
                    Padding                         = new Borders(0, 0, 0, 10),
                    OversizeMode                    = Halfling.Graphics.Text.OversizeMode.Whole,
                    Clip                            = false,
                },
                AutoSize =
                {
                    AutoWidthMode                   = AutoSizeMode.Set,
                    AutoHeightMode                  = AutoSizeMode.MinSetMaxSet,
                },
            };
            DockedChildren.Insert(0, label);

            gameGui.IndicatorBlockers.Add(this);
            gameGui.BeforeFrameInput += OnUpdatingUIState;
        }

        public void Dispose()
        {
            foreach (var page in Rules.TutorialPages)
            {
                page.UpdateState(null);
            }
        }

        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            // Either the local setting or the network manager can switch tutorials off; the box is
            // only deactivated, so its existing entries are kept for when tutorials come back on.
            if (!Settings.ShowTutorials || !_game.NetManager.ShowTutorials)
            {
                SelfActive = false;
                return;
            }

            foreach (var page in Rules.TutorialPages)
            {
                page.UpdateState(_game);

                // Entries are appended only while nothing is selected; a page skipped now is
                // picked up on a later call once the selection is cleared.
                if (_selectionManager.SelectedCount == 0 && page.IsVisible && !_tutorialButtons.ContainsKey(page))
                {
                    var windowItem = new TutorialWindowItem(page, _selectionManager);
                    AddChild(windowItem);
                    _tutorialButtons.Add(page, windowItem);
                }
            }

            // Pages to drop are gathered first because removing from _tutorialButtons while
            // enumerating its Keys would throw; the pooled list is returned when the using block
            // ends.
            using (var removing = TempList<TutorialPageRules>.Alloc())
            {
                foreach (var page in _tutorialButtons.Keys)
                {
                    if (!page.IsVisible)
                        removing.Add(page);
                }

                foreach (var page in removing)
                {
                    Children.Remove(_tutorialButtons[page]);
                    _tutorialButtons.Remove(page);
                }

                // Active only while at least one child remains, e.g. once the last visible page is
                // hidden the whole box turns off.
                SelfActive = Children.Count > 0;
            }
        }
    }
}
