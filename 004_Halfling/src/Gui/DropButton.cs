/*
 * A button that opens and hides a separate drop target widget by way of keyboard-free focus. The
 * focus controller treats this button as its toggle trigger. The focus state then picks which
 * arrow nine-slice is drawn, and the drop target controller is driven by that same focus
 * controller. Whenever the drop target changes, a relative rect controller is moved onto the new
 * target so that it is placed against this button. Default is a lazily built template, and the
 * parameterless constructor copies its settings into each new instance.
 */
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Scrolling;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Halfling.Gui
{
    [ReflectiveSerialization(Explicit = true)]
    public partial class DropButton : Button
    {
        /// <summary>
        /// Lazily built template. The first get builds an instance, copies Button.Default into it
        /// and then overrides the drop-button parts. The setter replaces the template, and later
        /// parameterless constructions copy from whatever is stored at that time.
        /// </summary>
        public static new DropButton Default
        {
            get
            {
                if (p_default == null)
                {
                    // Passing null skips the parameterless constructor, which reads Default and
                    // would recurse while p_default is still null.
                    p_default = new DropButton(null);
                    (p_default as Button).CopySettingsFrom(Button.Default);

                    p_default.Height = 32;

                    // The arrow gets a 24x24 inner rect on the right edge with 2 units of padding,
                    // clipped to the button.
                    p_default.ArrowRectController.BorderPadding = new Borders(2);
                    p_default.ArrowRectController.InnerRectSize = new Vector2(24, 24);
                    p_default.ArrowRectController.InnerRectMode = InnerRectMode.Right;
                    p_default.ArrowRectController.ClipInnerRect = true;

                    p_default.TargetShownNineSlice.CenterSprite.CopyFrom(DefaultResources.ArrowUp);
                    p_default.TargetShownNineSlice.Flags = NineSliceFlags.Center;

                    p_default.TargetHiddenNineSlice.CenterSprite.CopyFrom(DefaultResources.ArrowDown);
                    p_default.TargetHiddenNineSlice.Flags = NineSliceFlags.Center;

                    // The gray tint is applied after the copy, because copying afterwards would
                    // overwrite it with the hidden nine-slice's color.
                    p_default.TargetHiddenDisabledNineSlice.CopySettingsFrom(p_default.TargetHiddenNineSlice);
                    p_default.TargetHiddenDisabledNineSlice.CenterSprite.VertexColor = Color.Gray;

                    // Click-inside focusing and click-inside defocusing are both off. The
                    // constructor makes this button the focus controller's ToggleTrigger instead,
                    // and a click outside defocuses.
                    p_default.FocusController.EnableClickInsideToFocus = false;
                    p_default.FocusController.EnableClickOutsideToDefocus = true;
                    p_default.FocusController.EnableClickInsideToDefocus = false;
                    p_default.FocusController.EnableChainedWidgetChecking = true;

                    // The target's top-left corner is attached to this button's bottom-left
                    // corner, so the target opens below the button. Its width follows the button
                    // and its height does not.
                    p_default.TargetRectController.RestrictAutoSizeBounds = true;
                    p_default.TargetRectController.SourceCorner = Corner.BottomLeft;
                    p_default.TargetRectController.TargetCorner = Corner.TopLeft;
                    p_default.TargetRectController.PreferredVerticalSpace = 150;
                    p_default.TargetRectController.MatchWidth = true;
                    p_default.TargetRectController.MatchHeight = false;
                }
                return p_default;
            }
            set
            {
                p_default = value;
            }
        }

        /// <summary>
        /// Calls base(null) so Button does not copy its own defaults before these components exist.
        /// Every component is created and wired first, because CopySettingsFrom reaches into each
        /// of them. Each instance gets its own FocusedWidgetManager.
        /// </summary>
        public DropButton(DropButton copySettingsFrom) : base(null)
        {
            FocusController = new WidgetMouseFocusController(new FocusedWidgetManager());
            FocusController.ToggleTrigger = this;
            Components.Add(FocusController);

            FocusStateAudio = new WidgetFocusStateAudio(FocusController);
            Components.Add(FocusStateAudio);

            //Setup the internal/inner rect to have space for an arrow, and have close to arrow-based sizing
            ArrowRectController = new InnerRectProvider(StateNormalNineSlice);
            // The remainder beside the arrow takes its desired size from the normal-state text.
            ArrowRectController.RemainderContentsDesiredSizeProvider = StateNormalTextRenderer;

            TargetShownNineSlice = new WidgetNineSlice(ArrowRectController);
            Components.Add(TargetShownNineSlice);

            TargetHiddenNineSlice = new WidgetNineSlice(ArrowRectController);
            Components.Add(TargetHiddenNineSlice);

            TargetHiddenDisabledNineSlice = new WidgetNineSlice(ArrowRectController);
            Components.Add(TargetHiddenDisabledNineSlice);

            // The up-arrow slice shows while focused. When unfocused, the two down-arrow slices
            // split on the Disabled/InactiveDisabled flags, so only the disabled variant appears
            // gray.
            ComponentToggles[TargetShownNineSlice] = new FocusStateToggle(FocusController, true);
            ComponentToggles[TargetHiddenNineSlice] = new AndToggle(new FocusStateToggle(FocusController, false), new InputStateToggle(InputStateController, ~(InputState.Disabled | InputState.InactiveDisabled)));
            ComponentToggles[TargetHiddenDisabledNineSlice] = new AndToggle(new FocusStateToggle(FocusController, false), new InputStateToggle(InputStateController, InputState.Disabled | InputState.InactiveDisabled));

            // The drop target controller follows the same focus controller that the toggles use.
            DropTargetController = new WidgetDropTargetController(FocusController);
            DropTargetController.DropTargetChanged += OnDropTargetChanged;
            Components.Add(DropTargetController);

            // Deliberately not added to this button's Components. OnDropTargetChanged attaches it
            // to the drop target instead.
            TargetRectController = new WidgetRelativeRectController(this);

            //And now, setup some layout/rect workarounds:
            //Since we've used an auto-sizing and specialized inner rect,
            //we need to refresh some containment.
            StateNormalTextRenderer.RectProvider = ArrowRectController.RemainderRectProvider;
            // All four state text renderers draw in the space left beside the arrow, so the text
            // does not overlap it.
            StateHighlightedTextRenderer.RectProvider = ArrowRectController.RemainderRectProvider;
            StatePressedTextRenderer.RectProvider = ArrowRectController.RemainderRectProvider;
            StateDisabledTextRenderer.RectProvider = ArrowRectController.RemainderRectProvider;
            // Desired size is the largest of the four state nine-slices combined, by Add, with the
            // arrow rect's size.
            AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add,
                new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, StateNormalNineSlice, StateHighlightedNineSlice, StatePressedNineSlice, StateDisabledNineSlice),
                ArrowRectController);

            //Copy over all of the settings
            if (copySettingsFrom != null)
            {
                CopySettingsFrom(copySettingsFrom);
            }
        }

        public DropButton() : this(DropButton.Default)
        {
        }

        /// <summary>
        /// A null argument throws. Otherwise the base-class copy and the per-component copies are
        /// handed together to DoCopySettingsFrom.
        /// </summary>
        public void CopySettingsFrom(DropButton other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            this.DoCopySettingsFrom(base.CopySettingsFrom, other, () =>
            {
                this.FocusController.CopySettingsFrom(other.FocusController);
                this.FocusStateAudio.CopySettingsFrom(other.FocusStateAudio);
                this.ArrowRectController.CopySettingsFrom(other.ArrowRectController);
                this.TargetShownNineSlice.CopySettingsFrom(other.TargetShownNineSlice);
                this.TargetHiddenNineSlice.CopySettingsFrom(other.TargetHiddenNineSlice);
                this.TargetHiddenDisabledNineSlice.CopySettingsFrom(other.TargetHiddenDisabledNineSlice);
                this.DropTargetController.CopySettingsFrom(other.DropTargetController);
                this.TargetRectController.CopySettingsFrom(other.TargetRectController);
            });
        }

        /// <summary>
        /// Moves TargetRectController from the old target to the new one. The null-conditional
        /// operators cover having no previous target or no new target.
        /// </summary>
        private void OnDropTargetChanged(object sender, ValueChangedEventArgs<Widget> e)
        {
            e.OldValue?.Components.Remove(TargetRectController);
            e.NewValue?.Components.Add(TargetRectController);
        }
    }
}
