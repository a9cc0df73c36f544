/*
 * A "How to play" dialog listing every tutorial page on the left and showing the selected page on
 * the right. Selecting an entry rebuilds the page area and marks that page shown, seen and hidden,
 * which runs its OnSeen script the first time and takes it out of the in-game tutorial list. The
 * close button or the Cancel hotkey pops the dialog off the director.
 */
using Halfling.Geometry;
using System;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;

namespace Garvetix.Tutorials
{
    class TutorialsDialog : DialogBase
    {
        private readonly WindowBox _window;

        public TutorialsDialog()
        {
            {
                _window = new WindowBox();
                _window.Size = new Vector2(800, 600);
                // The minimum size equals the starting 800×600 size, so resizing can only enlarge
                // the window.
                _window.ResizeController.MinSize = _window.Size;
                _window.BoundsProvider = RootWidget;
                _window.TitleTextProvider = Strings.KeyString("Tutorials/HowToPlayDialog");
                _window.CloseButton.Hotkey = Inputs.General.Cancel;
                _window.CloseButton.Clicked += OnCloseClicked;
                _window.AutoClose = false;

                _window.ScrollBarController.ShowVertical = ScrollBarShowMode.Never;
                _window.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
                _window.HorizontalScrollBar.SelfActive = false;
                _window.VerticalScrollBar.SelfActive = false;

                AddChild(_window);

                var listBox = new ListBox();
                listBox.NineSlice.Flags = NineSliceFlags.Top | NineSliceFlags.Right;
                listBox.AnchorRect = AnchorPresets.LeftStretch;
                // The list's right edge lands at 800 − (342 + 100) = 358, and the page area starts
                // at that same offset below.
                listBox.Right = _window.Size.X - (342 + 100);
                _window.AddChild(listBox);

                var pageBox = new ScrollBox();
                pageBox.NineSlice.Flags = NineSliceFlags.None;
                pageBox.AnchorRect = AnchorPresets.Fill;
                pageBox.Left = listBox.Right;
                pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
                pageBox.ScrollBarController.ShowVertical = ScrollBarShowMode.WhenNeeded;
                pageBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
                _window.AddChild(pageBox);

                
                foreach (var page in GameApp.Rules.Tutorials.TutorialPages)
                {
                    var windowItem = new TutorialItem(page);
                    listBox.AddChild(windowItem);

                    windowItem.Selected += (a, b) =>
                    {
                        pageBox.Children.Clear();
                        pageBox.AddChild(new TutorialPageBox(page));

                        // Hidden is set together with Shown and Seen, so a page read here no
                        // longer appears in the in-game list.
                        page.IsShown = true;
                        page.IsSeen = true;
                        page.IsHidden = true;
                    };
                }

                // Preselects the first entry so the dialog opens with a page chosen; this expects
                // the rules to list at least one page.
                listBox.SelectedWidget = listBox.Children[0];
            }

            WidgetRules.AddDialogTweens(this, _window);
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
			App.Director.PopState(this);
        }
    }
}
