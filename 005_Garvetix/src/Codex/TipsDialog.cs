/*
 * Shows one codex page at a time and lets the player step through pages marked as tips. The
 * constructor builds the window and a bottom bar holding a startup toggle and previous, next and
 * okay buttons, then shows the given page. The previous and next handlers search the rules' page
 * list around the current page and call ShowPage. ShowPage both swaps the displayed content and
 * updates the page's saved state.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using System;
using Garvetix.Ships;

namespace Garvetix.Codex
{
    class TipsDialog : DialogBase
    {
        private readonly WindowBox _window;
        private CodexPageRules _curPage;

        public TipsDialog(CodexPageRules page)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));

            _window = new WindowBox();
            _window.Size = new(500, 400);
            // The minimum size equals the initial 500 by 400, so resizing can only make the window
            // larger.
            _window.ResizeController.MinSize = _window.Size;
            _window.BoundsProvider = RootWidget;
            _window.TitleTextProvider = Strings.KeyString("TipsDialog/Title");
            _window.CloseButton.Hotkey = Inputs.General.Cancel;
            _window.CloseButton.Clicked += OnCloseClicked;
            _window.AutoClose = false;
            _window.ScrollBarController.ShowVertical = ScrollBarShowMode.OnlyWhenNeeded;
            _window.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
            _window.HorizontalScrollBar.SelfActive = false;
            _window.VerticalScrollBar.SelfActive = false;
            AddChild(_window);

            // Add some bottom widgets and stuff
            var bottomPanel = new LayoutBox();
            bottomPanel.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
            bottomPanel.NineSlice.Flags = NineSliceFlags.FlipVertical;
            bottomPanel.Height = 102;
            bottomPanel.DockMode = DockMode.Bottom;
            bottomPanel.DockedChildren.BorderPadding = new(10);
            bottomPanel.DockedChildren.WidgetPadding = new(10);
            bottomPanel.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
            _window.DockedChildren.Insert(0, bottomPanel);

            var showToggle = new ToggleButton();
            showToggle.IsSelected = Settings.ShowTipsOnStartup;
            showToggle.TextProvider = Strings.KeyString("Settings/Misc/ShowTips");
            showToggle.DockMode = DockMode.Left;
            // Writes the setting on each toggle, so the choice is kept however the dialog is
            // closed.
            showToggle.SelectionChanged += (_, _) => Settings.ShowTipsOnStartup = showToggle.IsSelected;
            bottomPanel.DockedChildren.Add(showToggle);

            var prevButton = new Button();
            prevButton.TextProvider = Strings.KeyString("News/Previous");
            prevButton.DockMode = DockMode.Default;
            prevButton.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
            prevButton.AutoSize.WidthPadding = 40;
            prevButton.Clicked += OnPrevClicked;
            bottomPanel.DockedChildren.Add(prevButton);

            var nextButton = new Button();
            nextButton.TextProvider = Strings.KeyString("News/Next");
            nextButton.DockMode = DockMode.Default;
            nextButton.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
            nextButton.AutoSize.WidthPadding = 40;
            nextButton.Clicked += OnNextClicked;
            bottomPanel.DockedChildren.Add(nextButton);

            var okButton = new Button(WidgetRules.Instance.OkayButton);
            okButton.TextProvider = Strings.KeyString("Misc/Okay");
            okButton.DockMode = DockMode.Right;
            okButton.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
            okButton.AutoSize.WidthPadding = 40;
            // Confirm, like the close button's Cancel hotkey, routes to OnCloseClicked, which pops
            // this dialog state.
            okButton.Hotkey = Inputs.General.Confirm;
            okButton.Clicked += OnCloseClicked;
            bottomPanel.DockedChildren.Add(okButton);
            
            // Show the provided page
            ShowPage(page);

            // Set up tweens for fading in/out
            WidgetRules.AddDialogTweens(this, _window);

            // Add blur effect
            WidgetRules.AddBlur(_window);
        }

        /// <summary>
        /// Tells nullable analysis that _curPage is non-null afterwards, which is what lets the
        /// constructor finish without a warning for that field.
        /// </summary>
        [MemberNotNull(nameof(_curPage))]
        private void ShowPage(CodexPageRules page)
        {
            _curPage = page;
            // Clearing first keeps exactly one page box in the window.
            _window.Children.Clear();
            var box = new CodexPageBox(page);
            box.AnchorRect = AnchorPresets.Fill;
            _window.Children.Add(box);
            page.IsShown = true;
            // Setting IsSeen runs the page's OnSeen script if it has one and the page was not seen
            // before. The IsHidden setter below calls the same check, but by then OnSeenPlayed is
            // set, so the script runs at most once.
            page.IsSeen = true;
            // Once the page is marked hidden, IsVisible is false for it, whatever IsShown says.
            page.IsHidden = true;
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            App.Director.PopState(this);
        }

        private void OnNextClicked(object sender, EventArgs e)
        {
            var pages = GameApp.Rules.Codex.CodexPages;
            var idx = pages.IndexOf(_curPage);
            // Tries each offset from 1 up to the page count. For example, with pages 0 to 4, the
            // current page at 3 and tips at 0 and 3, it checks 4, then wraps to 0 and shows page
            // 0. If no page is a tip, the loop ends and nothing changes.
            for (int i = 1; i <= pages.Length; i++)
            {
                var nextIdx = Mathx.Wrap(idx + i, pages.Length);
                var nextPage = pages[nextIdx];
                if (nextPage.IsTip)
                {
                    ShowPage(nextPage);
                    break;
                }
            }
        }
        private void OnPrevClicked(object sender, EventArgs e)
        {
            var pages = GameApp.Rules.Codex.CodexPages;
            var idx = pages.IndexOf(_curPage);
            for (int i = 1; i <= pages.Length; i++)
            {
                // Same search as OnNextClicked but walking backward, so from index 0 the first
                // offset wraps to the last page.
                var nextIdx = Mathx.Wrap(idx - i, pages.Length);
                var nextPage = pages[nextIdx];
                if (nextPage.IsTip)
                {
                    ShowPage(nextPage);
                    break;
                }
            }
        }
    }
}
