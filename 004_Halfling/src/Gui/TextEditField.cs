using Halfling.Events;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A box the user types text into. Pressing it focuses it; while focused, its TextEditController
/// (on InternalTextField) takes the typed characters. The text shows through
/// StateEnabledTextRenderer, or StateDisabledTextRenderer while input is disabled.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class TextEditField : Widget {

    /// <summary>
    /// The kinds of text field the defaults are made for.
    /// </summary>
    public enum Style {
        SingleLine,
        SingleLinePassword,
        MultiLine,
        MultiLineWrapped,

        // Other names the game's widgets use for these values.
        AutoColor = SingleLine,
        Box = SingleLine,
        CharacterLimited = SingleLine,
        Default = SingleLine,
        Field = SingleLine,
        Filled = SingleLine,
        Normal = SingleLine,
        Standard = SingleLine,
        Multiline = MultiLine,
    }

    private static TextEditField? p_defaultSingleLine;
    private static TextEditField? p_defaultSingleLinePassword;
    private static TextEditField? p_defaultMultiLine;
    private static TextEditField? p_defaultMultiLineWrapped;

    /// <summary>One line of text that does not wrap; enter is not typed.</summary>
    public static TextEditField DefaultSingleLine {
        get => p_defaultSingleLine ??= CreateDefault(Style.SingleLine);
        set => p_defaultSingleLine = value;
    }

    /// <summary>One line of text shown as asterisks.</summary>
    public static TextEditField DefaultSingleLinePassword {
        get => p_defaultSingleLinePassword ??= CreateDefault(Style.SingleLinePassword);
        set => p_defaultSingleLinePassword = value;
    }

    /// <summary>Several lines; enter types a new line.</summary>
    public static TextEditField DefaultMultiLine {
        get => p_defaultMultiLine ??= CreateDefault(Style.MultiLine);
        set => p_defaultMultiLine = value;
    }

    /// <summary>Several lines that wrap at the field's width.</summary>
    public static TextEditField DefaultMultiLineWrapped {
        get => p_defaultMultiLineWrapped ??= CreateDefault(Style.MultiLineWrapped);
        set => p_defaultMultiLineWrapped = value;
    }

    /// <summary>
    /// Occurs when Text changes, whether typed or set.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

    private readonly SimpleTextProvider _text = new SimpleTextProvider();
    private readonly WidgetChildren<Widget> _internalChildren;

    public WidgetNineSlice NineSlice { get; }

    /// <summary>
    /// Gets the widget inside the field's borders that holds the text and its editing.
    /// </summary>
    public Widget InternalTextField { get; }

    public WidgetTextRenderer StateEnabledTextRenderer { get; }

    public WidgetTextRenderer StateDisabledTextRenderer { get; }

    public WidgetFocusController FocusController { get; }

    public WidgetTextSelection TextSelection { get; }

    public WidgetTextEditController TextEditController { get; }

    [Serialize(Optional = true)]
    public Style FieldStyle { get; private set; }

    /// <summary>
    /// Gets or sets the text; null is stored as the empty string.
    /// </summary>
    [Serialize(Optional = true)]
    public string Text {
        get => _text.Text;
        set => _text.Text = value;
    }

    [Serialize(Optional = true)]
    public int MaxTextLength {
        get => TextEditController.MaxTextLength;
        set => TextEditController.MaxTextLength = value;
    }

    [Serialize(Optional = true)]
    public int MaxLines {
        get => TextEditController.MaxLines;
        set => TextEditController.MaxLines = value;
    }

    public TextEditField(TextEditField? copySettingsFrom) : base(null) {
        NineSlice = new WidgetNineSlice(this);
        Components.Add(NineSlice);

        FocusController = new WidgetFocusController();
        Components.Add(FocusController);

        _internalChildren = new WidgetChildren<Widget>(NineSlice) { ClipChildren = true };
        Components.Add(_internalChildren);

        InternalTextField = new Widget(null) { Name = nameof(InternalTextField), AnchorRect = AnchorPresets.Fill };
        _internalChildren.Add(InternalTextField);

        StateEnabledTextRenderer = new WidgetTextRenderer(InternalTextField);
        InternalTextField.Components.Add(StateEnabledTextRenderer);
        StateDisabledTextRenderer = new WidgetTextRenderer(InternalTextField);
        InternalTextField.Components.Add(StateDisabledTextRenderer);

        TextSelection = new WidgetTextSelection(_text);
        InternalTextField.Components.Add(TextSelection);

        TextEditController = new WidgetTextEditController(_text, TextSelection);
        InternalTextField.Components.Add(TextEditController);

        // Typing goes only to the focused field.
        InternalTextField.ComponentToggles[TextEditController] = new FocusStateToggle(FocusController, true);
        ComponentToggles[StateEnabledTextRenderer] = new InputActiveToggle(this, true);
        ComponentToggles[StateDisabledTextRenderer] = new InputActiveToggle(this, false);

        _text.TextChanged += OnTextChanged;

        AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add, NineSlice,
            new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, StateEnabledTextRenderer, StateDisabledTextRenderer));

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Makes Enter (where it adds no new line) take the focus away from the field.
    /// </summary>
    public void ConfigureEnterDefocus() {
        TextEditController.EnterPressed += (_, _) => FocusController.RelinquishFocus();
    }

    public TextEditField() : this(DefaultSingleLine) {
    }

    public void CopySettingsFrom(TextEditField other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(base.CopySettingsFrom, other, () => {
            NineSlice.CopySettingsFrom(other.NineSlice);
            StateEnabledTextRenderer.CopySettingsFrom(other.StateEnabledTextRenderer);
            StateDisabledTextRenderer.CopySettingsFrom(other.StateDisabledTextRenderer);
            FocusController.CopySettingsFrom(other.FocusController);
            TextEditController.CopySettingsFrom(other.TextEditController);
            FieldStyle = other.FieldStyle;
            _internalChildren.CopySettingsFrom(other._internalChildren);

            // The renderers copied the other field's text; they show this field's own.
            ShowText();
        });
    }

    private static TextEditField CreateDefault(Style style) {
        var field = new TextEditField(null);
        field.CopySettingsFrom(Widget.Default);
        field.FieldStyle = style;
        field.Height = style is Style.SingleLine or Style.SingleLinePassword ? 30 : 120;
        field.NineSlice.CopyBordersFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), default, default));
        field.NineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.1f, 0.1f, 0.1f, 0.8f), default, default));
        field.NineSlice.Borders = new Borders(1f);
        field._internalChildren.BorderPadding = new Borders(4f);

        foreach (WidgetTextRenderer renderer in new[] { field.StateEnabledTextRenderer, field.StateDisabledTextRenderer }) {
            renderer.Font = Font.Default;
            renderer.FontSize = 16;
            renderer.FontStyle = FontStyle.Regular;
            renderer.HAlignment = HAlignment.Left;
            renderer.VAlignment = style is Style.SingleLine or Style.SingleLinePassword ? VAlignment.Center : VAlignment.Top;
            renderer.OversizeMode = style == Style.MultiLineWrapped ? OversizeMode.Wrap : OversizeMode.None;
        }
        field.StateEnabledTextRenderer.Color = Color.White;
        field.StateDisabledTextRenderer.Color = new Color(0.5f, 0.5f, 0.5f);

        field.TextEditController.AllowNewLines = style is Style.MultiLine or Style.MultiLineWrapped;
        field.MaxLines = field.TextEditController.AllowNewLines ? int.MaxValue : 1;
        return field;
    }

    private void OnTextChanged(object? sender, ValueChangedEventArgs<string> e) {
        ShowText();
        TextChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Puts the text into both renderers, as asterisks for a password field.
    /// </summary>
    private void ShowText() {
        string shown = FieldStyle == Style.SingleLinePassword ? new string('*', _text.Text.Length) : _text.Text;
        StateEnabledTextRenderer.Text = shown;
        StateDisabledTextRenderer.Text = shown;
    }
}
