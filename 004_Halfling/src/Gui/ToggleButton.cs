using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Toggles;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A selectable button in one of three styles. A click selects it; a click on a selected one
/// deselects it, except in the Radio style, where only code deselects it. The CheckBox and Radio
/// styles show a mark at the left while selected.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ToggleButton : SelectableButton {

    /// <summary>
    /// The looks and the deselecting rule of a toggle button.
    /// </summary>
    public enum Style {

        /// <summary>A button whose background stays pressed while selected.</summary>
        Button,

        /// <summary>A box at the left, marked while selected; clicking toggles.</summary>
        CheckBox,

        /// <summary>A round mark at the left; clicking only selects.</summary>
        Radio,

        Toggle = Button,
        Checkbox = CheckBox,
        Check = CheckBox,
        Checkmark = CheckBox,
        RadioButton = Radio,

        // Other names the game's widgets use for these values, each as its callers read it.
        CategoryToggle = Button,
        Custom = Button,
        DEFAULT = Button,
        Expander = Button,
        GRID = Button,
        Style2 = Button,
        // Settings, setup options and menu items are check boxes.
        DoubleJ = CheckBox,
        Invisible = CheckBox,
        MakeButton = CheckBox,
        PressThrough = CheckBox,
        NormalCheckbox = CheckBox,
        Circle = Radio,
    }

    private static ToggleButton? p_defaultButton;
    private static ToggleButton? p_defaultCheckBox;
    private static ToggleButton? p_defaultRadio;

    public static ToggleButton DefaultButton {
        get => p_defaultButton ??= CreateDefault(Style.Button);
        set => p_defaultButton = value;
    }

    public static ToggleButton DefaultCheckBox {
        get => p_defaultCheckBox ??= CreateDefault(Style.CheckBox);
        set => p_defaultCheckBox = value;
    }

    public static ToggleButton DefaultRadio {
        get => p_defaultRadio ??= CreateDefault(Style.Radio);
        set => p_defaultRadio = value;
    }

    public static ToggleButton DefaultCheck {
        get => DefaultCheckBox;
        set => DefaultCheckBox = value;
    }

    public static ToggleButton DefaultExpander {
        get => DefaultButton;
        set => DefaultButton = value;
    }

    /// <summary>
    /// Gets the template for a style.
    /// </summary>
    public static ToggleButton GetDefault(Style style) => style switch {
        Style.Button => DefaultButton,
        Style.CheckBox => DefaultCheckBox,
        Style.Radio => DefaultRadio,
        _ => throw new NotSupportedException($"Unknown ToggleButton.Style '{style}'."),
    };

    /// <summary>
    /// Gets the mark shown while selected.
    /// </summary>
    public WidgetSprite SelectedSprite { get; }

    /// <summary>
    /// Gets what places the mark inside the button: at the left, 16 units square.
    /// </summary>
    public InnerRectProvider MarkRectController { get; }

    public InnerRectProvider ToggleRectController => MarkRectController;

    /// <summary>
    /// Gets the background while deselected (the normal one).
    /// </summary>
    public WidgetNineSlice DeselectedNineSlice => StateNormalNineSlice;

    /// <summary>
    /// Gets the background while disabled and deselected (the disabled one).
    /// </summary>
    public WidgetNineSlice DeselectedDisabledNineSlice => StateDisabledNineSlice;

    /// <summary>
    /// Gets the background while disabled and selected.
    /// </summary>
    public WidgetNineSlice SelectedDisabledNineSlice { get; }

    public ToggleButton(ToggleButton? copySettingsFrom) : base(null) {
        MarkRectController = new InnerRectProvider(StateNormalNineSlice) { InnerRectMode = InnerRectMode.Left, InnerRectSize = new Vector2(16f, 16f) };
        SelectedSprite = new WidgetSprite(MarkRectController);
        Components.Insert(Components.IndexOf(StateNormalTextRenderer), SelectedSprite);
        ComponentToggles[SelectedSprite] = new SelectionStateToggle(SelectionController, true);

        SelectedDisabledNineSlice = new WidgetNineSlice(this);
        Components.Insert(Components.IndexOf(StateNormalTextRenderer), SelectedDisabledNineSlice);
        var disabled = new InputStateToggle(InputStateController, InputState.Disabled | InputState.InactiveDisabled);
        ComponentToggles[StateDisabledNineSlice] = new AndToggle(disabled, new SelectionStateToggle(SelectionController, false));
        ComponentToggles[SelectedDisabledNineSlice] = new AndToggle(disabled, new SelectionStateToggle(SelectionController, true));

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public ToggleButton(Style style) : this(GetDefault(style)) {
    }

    public ToggleButton() : this(Style.CheckBox) {
    }

    public void CopySettingsFrom(ToggleButton other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<SelectableButton>(base.CopySettingsFrom, other, () => {
            SelectedSprite.CopySettingsFrom(other.SelectedSprite);
            MarkRectController.CopySettingsFrom(other.MarkRectController);
            SelectedDisabledNineSlice.CopySettingsFrom(other.SelectedDisabledNineSlice);
        });
    }

    private static ToggleButton CreateDefault(Style style) {
        var button = new ToggleButton(null);
        button.CopySettingsFrom(SelectableButton.Default);
        button.SelectedDisabledNineSlice.CopySettingsFrom(button.StateDisabledNineSlice);
        button.SelectionController.EnableDeselect = style != Style.Radio;

        if (style == Style.Button) {
            button.SelectedSprite.SelfActive = false;
        }
        else {
            // A plain white mark at the left, with the text moved clear of it. The selected look
            // is the normal one, since the mark shows the selection.
            button.SelectedNineSlice.CopySettingsFrom(button.StateNormalNineSlice);
            button.SelectedSprite.CopySpriteFrom(new Sprite(null, Color.White, new Vector2(10f, 10f), Quad.DefaultUVRect));
            button.SelectedSprite.ScaleMode = SpriteScaleMode.Fit;
            foreach (WidgetTextRenderer renderer in new[] { button.StateNormalTextRenderer, button.StateHighlightedTextRenderer, button.StatePressedTextRenderer, button.StateDisabledTextRenderer, button.SelectedTextRenderer }) {
                renderer.HAlignment = Graphics.Text.HAlignment.Left;
                renderer.Padding = new Borders(20f, 0f, 0f, 0f);
            }
        }
        return button;
    }
}
