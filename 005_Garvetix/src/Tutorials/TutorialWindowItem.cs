/*
 * A row in a tutorial list, made of a selectable button for one tutorial page and a close button
 * docked on the right. Selecting the button marks the page seen, turns off this row's own input,
 * and adds a TutorialWindow for the page to the game GUI's root widget. Deselecting turns input
 * back on and closes that window by clicking its close button. When the window deactivates itself,
 * the row drops its reference and deselects the button. The close button only marks the page
 * hidden.
 */
using System;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Halfling.Gui;
using Halfling.Gui.Components.Selection;

namespace Garvetix.Tutorials
{
    class TutorialWindowItem : LayoutBox
    {
        public TutorialWindowItem(TutorialPageRules page, SelectionManager selectionManager)
        {
            if (page == null) throw new ArgumentNullException("page");

            _page = page;
            NineSlice.Flags = NineSliceFlags.None;

            AutoSize.AutoWidthMode = AutoSizeMode.SizeToContent;
            Height = 28.0f;
            Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

            _btn = new TutorialItem(page);
            _btn.AutoSize.AutoWidthMode = AutoSizeMode.SizeToContent;
            _btn.SelectionController.SelectionManager = selectionManager;
            // The selected look copies the disabled look, so the item seems disabled while its
            // window is open.
            _btn.SelectedNineSlice.CopySettingsFrom(_btn.StateDisabledNineSlice);
            _btn.SelectedTextRenderer.CopySettingsFrom(_btn.StateDisabledTextRenderer);
            _btn.Selected += OnSelected;
            _btn.Deselected += OnDeselected;
            AddChild(_btn);

            var closeButton_ = new Button(WidgetRules.Instance.WindowBox.CloseButton);
            closeButton_.DockMode = DockMode.Right;
            closeButton_.Clicked += OnTutorialHidden;
            DockedChildren.Add(closeButton_);
        }

        private void OnSelected(object sender, EventArgs e)
        {
            _page.IsSeen = true;
            SelfInputActive = false;
            // Root must be the game's GameGui, or the cast after this throws.
            _win = new TutorialWindow(_page, this);
            _win.SelfDeactivated += OnTutorialWindowClosed;

            ((Game.Gui.GameGui)Root).RootWidget.AddChild(_win);
        }

        private void OnDeselected(object sender, EventArgs e)
        {
            SelfInputActive = true;
            // The null check covers a deselect that comes after the window has already closed
            // itself.
            _win?.CloseButton.ClickController.InvokeClicked();
            _win = null;
        }

        private void OnTutorialWindowClosed(object sender, EventArgs e)
        {
            _win = null;
            // _win is cleared before deselecting, so a Deselected handler run from here finds no
            // window to close a second time.
            _btn.IsSelected = false;
        }

        private void OnTutorialHidden(object sender, EventArgs e)
        {
            _page.IsHidden = true;
        }

        private readonly TutorialPageRules _page;
        private readonly TutorialItem _btn;
        private TutorialWindow _win;        
    }
}
