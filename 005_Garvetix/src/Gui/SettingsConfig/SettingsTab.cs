/*
 * Base for one settings page: the dialog asks it to build widgets into a scroll page, report
 * unapplied changes, apply them, and on cancel revert them, which by default does nothing.
 * RequiresRestart defaults to false, so only tabs that override it trigger the restart prompt. The
 * static helpers build collapsible categories, a header toggle button above a content box that
 * subclasses fill.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;

namespace Garvetix.Gui.SettingsConfig
{
    abstract class SettingsTab
    {
        public virtual bool RequiresRestart => false;

        public abstract bool HasChanges();
        public virtual void RevertSettings() { }
        public abstract void ApplySettings();
        public abstract void CreateSettingsGui(ScrollBox page);

        /// <summary>
        /// Stacks the button above the content box inside a borderless root that grows with its
        /// children; the caller fills box and places the returned root.
        /// </summary>
        protected static Widget CreateToggledCategory(ITextProvider name, bool startToggled, out LayoutBox box, out ToggleButton btn)
        {
            var rootBox = new LayoutBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                AutoSize = { AutoHeightMode = AutoSizeMode.VerticalLayout },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    WidgetPadding = new(10, 10)
                }
            };

            btn = new(WidgetRules.Instance.CategoryButton)
            {
                TextProvider = name,
                IsSelected = startToggled,
            };

            rootBox.AddChild(btn);

            box = new(WidgetRules.Instance.CategoryBox)
            {
                NineSlice = { Flags = NineSliceFlags.None },
                AutoSize = { AutoHeightMode = AutoSizeMode.VerticalLayout },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    WidgetPadding = new(10, 10)
                }
            };

            rootBox.AddChild(box);

            // Ties the content box to the button's selection state, so the box follows whether the
            // header is selected; startToggled sets the first state.
            btn.ComponentToggles[box] = new SelectionStateToggle(btn.SelectionController, true);

            return rootBox;
        }

        /// <summary>
        /// Appends a padded wrapper to parent holding a category that starts selected, with a
        /// 20-size title in four button states, and returns the inner content box to fill.
        /// </summary>
        protected static LayoutBox CreateCategoryBox(LayoutBox<Widget, Widget> parent, ITextProvider name)
        {
            var box = new LayoutBox
            {
                AutoSize = { AutoHeightMode = AutoSizeMode.VerticalLayout },
                Children =
                {
                    BorderPadding = 10,
                    WidgetPadding = new(10, 10),
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                },
            };

            parent.AddChild(box);

            var toggleBox = CreateToggledCategory(name, true, out LayoutBox content, out ToggleButton toggleBtn);
            box.AddChild(toggleBox);

            toggleBtn.StateNormalTextRenderer.FontSize =
            toggleBtn.StateHighlightedTextRenderer.FontSize =
            toggleBtn.StatePressedTextRenderer.FontSize =
            toggleBtn.StateDisabledTextRenderer.FontSize = 20;

            return content;
        }
    }
}
