/*
 * A widget that draws one of four nine-slice backgrounds according to its input state. An input
 * state controller feeds toggles that pick the active slice, and separately drives state-change
 * audio. Default is a lazily built template with translucent gray slices and 1-unit borders. Each
 * new instance copies from that template, after which the toggles are refreshed so the visible
 * slice matches its state.
 */
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Serialization;
using System;
using System.Xml.Serialization;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Audio;

namespace Halfling.Gui
{
    [ReflectiveSerialization(Explicit = true)]
    public partial class DynamicWidget : Widget
    {
        /// <summary>
        /// Lazily built template. A null copy source avoids recursing into the parameterless
        /// constructor, and the cast restricts the first copy to Widget's own settings. The setter
        /// replaces the template for later constructions.
        /// </summary>
        public static new DynamicWidget Default
        {
            get
            {
                if (p_default == null)
                {
                    p_default = new DynamicWidget(null);
                    (p_default as Widget).CopySettingsFrom(Widget.Default);

                    //StateNormalNineSlice settings
                    p_default.StateNormalNineSlice.CopyBordersFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), Vector2.Zero, Rect.Zero));
                    p_default.StateNormalNineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.4f, 0.4f, 0.4f, 0.8f), Vector2.Zero, Rect.Zero));
                    p_default.StateNormalNineSlice.Borders = new Borders(1, 1, 1, 1);
                    p_default.StateNormalNineSlice.Bleed = new Borders(0, 0, 0, 0);
                    p_default.StateNormalNineSlice.Flags = NineSliceFlags.All;

                    //StateHighlightedNineSlice settings
                    p_default.StateHighlightedNineSlice.CopyBordersFrom(new Sprite(null, new Color(0.8f, 0.8f, 0.8f, 0.8f), Vector2.Zero, Rect.Zero));
                    p_default.StateHighlightedNineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), Vector2.Zero, Rect.Zero));
                    p_default.StateHighlightedNineSlice.Borders = new Borders(1, 1, 1, 1);
                    p_default.StateHighlightedNineSlice.Bleed = new Borders(0, 0, 0, 0);
                    p_default.StateHighlightedNineSlice.Flags = NineSliceFlags.All;

                    //StatePressedNineSlice settings
                    p_default.StatePressedNineSlice.CopyBordersFrom(new Sprite(null, new Color(1f, 1f, 1f, 0.8f), Vector2.Zero, Rect.Zero));
                    p_default.StatePressedNineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.8f, 0.8f, 0.8f, 0.8f), Vector2.Zero, Rect.Zero));
                    p_default.StatePressedNineSlice.Borders = new Borders(1, 1, 1, 1);
                    p_default.StatePressedNineSlice.Bleed = new Borders(0, 0, 0, 0);
                    p_default.StatePressedNineSlice.Flags = NineSliceFlags.All;

                    //StateDisabledNineSlice settings
                    p_default.StateDisabledNineSlice.CopyBordersFrom(new Sprite(null, new Color(0.3f, 0.3f, 0.3f, 0.8f), Vector2.Zero, Rect.Zero));
                    p_default.StateDisabledNineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.4f, 0.4f, 0.4f, 0.8f), Vector2.Zero, Rect.Zero));
                    p_default.StateDisabledNineSlice.Borders = new Borders(1, 1, 1, 1);
                    p_default.StateDisabledNineSlice.Bleed = new Borders(0, 0, 0, 0);
                    p_default.StateDisabledNineSlice.Flags = NineSliceFlags.All;

                    // The default template blocks input in every state.
                    p_default.InputBlockMode = InputBlockMode.Always;
                }
                return p_default;
            }
            set
            {
                p_default = value;
            }
        }

        /// <summary>
        /// Calls base(null) so Widget copies nothing first. Every component exists before
        /// CopySettingsFrom, which reaches into each of them.
        /// </summary>
        public DynamicWidget(DynamicWidget copySettingsFrom) : base(null)
        {
            StateNormalNineSlice = new WidgetNineSlice(this);
            Components.Add(StateNormalNineSlice);

            StateHighlightedNineSlice = new WidgetNineSlice(this);
            Components.Add(StateHighlightedNineSlice);

            StatePressedNineSlice = new WidgetNineSlice(this);
            Components.Add(StatePressedNineSlice);

            StateDisabledNineSlice = new WidgetNineSlice(this);
            Components.Add(StateDisabledNineSlice);

            InputStateController = new WidgetInputStateController();
            Components.Add(InputStateController);

            InputStateAudio = new WidgetInputStateAudio(InputStateController);
            Components.Add(InputStateAudio);

            // Each slice is tied to a set of input states: normal with Inactive, pressed with
            // HotkeyPressed, and disabled with InactiveDisabled.
            ComponentToggles[StateNormalNineSlice] = new InputStateToggle(InputStateController, InputState.Normal | InputState.Inactive);
            ComponentToggles[StateHighlightedNineSlice] = new InputStateToggle(InputStateController, InputState.Highlighted);
            ComponentToggles[StatePressedNineSlice] = new InputStateToggle(InputStateController, InputState.Pressed | InputState.HotkeyPressed);
            ComponentToggles[StateDisabledNineSlice] = new InputStateToggle(InputStateController, InputState.Disabled | InputState.InactiveDisabled);

            if (copySettingsFrom != null)
            {
                CopySettingsFrom(copySettingsFrom);
            }
        }

        public DynamicWidget() : this(DynamicWidget.Default)
        {
        }

        /// <summary>
        /// A null argument throws. The four slices, the input state controller and its audio are
        /// copied inside DoCopySettingsFrom alongside the base-class copy.
        /// </summary>
        public void CopySettingsFrom(DynamicWidget other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            this.DoCopySettingsFrom(base.CopySettingsFrom, other, () =>
            {
                this.StateNormalNineSlice.CopySettingsFrom(other.StateNormalNineSlice);
                this.StateHighlightedNineSlice.CopySettingsFrom(other.StateHighlightedNineSlice);
                this.StatePressedNineSlice.CopySettingsFrom(other.StatePressedNineSlice);
                this.StateDisabledNineSlice.CopySettingsFrom(other.StateDisabledNineSlice);

                this.InputStateController.CopySettingsFrom(other.InputStateController);

                this.InputStateAudio.CopySettingsFrom(other.InputStateAudio);
            });
        }

        protected override void OnAfterSettingsCopied()
        {
            // Re-evaluates every component toggle so that the visible nine-slice matches the
            // current input state under the copied settings.
            ComponentToggles.RefreshAll();
        }
    }
}
