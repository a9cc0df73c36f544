using Halfling.Events;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A box the user types text into. Pressing it focuses it; while focused, its TextEditController
/// (on InternalTextField) takes the typed characters and TextCaretRenderer shows the caret, and
/// MouseTextSelector places the caret and selects with the mouse. The text shows through
/// StateEnabledTextRenderer, or StateDisabledTextRenderer while input is disabled. The field is
/// the provider of its own text, so other widgets can show or read it.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class TextEditField : Widget, ITextProvider, Halfling.Gui.Quick.WidgetModifiers.ITextEditProperties {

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
    private bool _blockOtherInputWhileFocused;
    private bool _blocking;

    // The fields blocking other input now, and the filter that was set before the first of them.
    private static int s_blockingFields;
    private static IInputFilter? s_filterBeforeBlocking;
    private static readonly IInputFilter s_keyboardBlock = new KeyboardBlockFilter();

    public WidgetNineSlice NineSlice { get; }

    /// <summary>
    /// Gets the children docked to the field's edges (a search icon, a clear button ...); the text
    /// takes the space they leave.
    /// </summary>
    public WidgetDockedChildren<Widget> DockedChildren { get; }

    /// <summary>
    /// Gets the widget inside the field's borders that holds the text and its editing.
    /// </summary>
    public Widget InternalTextField { get; }

    public WidgetTextRenderer StateEnabledTextRenderer { get; }

    public WidgetTextRenderer StateDisabledTextRenderer { get; }

    public WidgetFocusController FocusController { get; }

    public WidgetTextSelection TextSelection { get; }

    public WidgetTextEditController TextEditController { get; }

    public WidgetTextCaretRenderer TextCaretRenderer { get; }

    public WidgetMouseTextSelector MouseTextSelector { get; }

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

    /// <summary>
    /// Gets or sets which characters may be typed where; null accepts all.
    /// </summary>
    public CharFilter? CharFilter {
        get => TextEditController.CharFilter;
        set => TextEditController.CharFilter = value;
    }

    [Serialize(Optional = true)]
    public int MaxLines {
        get => TextEditController.MaxLines;
        set => TextEditController.MaxLines = value;
    }

    /// <summary>
    /// Gets or sets whether the keyboard's keys read as up for everything else while the field
    /// holds focus (through App.Input.InputFilter), so typing does not also trigger shortcuts. The
    /// typed characters still reach the field, and the mouse buttons stay readable.
    /// </summary>
    [Serialize(Optional = true)]
    public bool BlockOtherInputWhileFocused {
        get => _blockOtherInputWhileFocused;
        set {
            _blockOtherInputWhileFocused = value;
            UpdateInputBlock();
        }
    }

    public TextEditField(TextEditField? copySettingsFrom) : base(null) {
        NineSlice = new WidgetNineSlice(this);
        Components.Add(NineSlice);

        FocusController = new WidgetFocusController();
        Components.Add(FocusController);

        DockedChildren = new WidgetDockedChildren<Widget>(NineSlice);
        Components.Add(DockedChildren);

        _internalChildren = new WidgetChildren<Widget>(DockedChildren) { ClipChildren = true };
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

        MouseTextSelector = new WidgetMouseTextSelector(StateEnabledTextRenderer, TextSelection);
        InternalTextField.Components.Add(MouseTextSelector);

        TextCaretRenderer = new WidgetTextCaretRenderer(StateEnabledTextRenderer, TextSelection);
        InternalTextField.Components.Add(TextCaretRenderer);

        // Typing goes only to the focused field.
        InternalTextField.ComponentToggles[TextEditController] = new FocusStateToggle(FocusController, true);
        InternalTextField.ComponentToggles[TextCaretRenderer] = new FocusStateToggle(FocusController, true);
        ComponentToggles[StateEnabledTextRenderer] = new InputActiveToggle(this, true);
        ComponentToggles[StateDisabledTextRenderer] = new InputActiveToggle(this, false);

        _text.TextChanged += OnTextChanged;
        FocusController.Focused += (_, _) => UpdateInputBlock();
        FocusController.Defocused += (_, _) => UpdateInputBlock();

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

    /// <summary>
    /// A field with the settings of the default for the style.
    /// </summary>
    public TextEditField(Style style) : this(style switch {
        Style.SingleLinePassword => DefaultSingleLinePassword,
        Style.MultiLine => DefaultMultiLine,
        Style.MultiLineWrapped => DefaultMultiLineWrapped,
        _ => DefaultSingleLine,
    }) {
    }

    public void CopySettingsFrom(TextEditField other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(base.CopySettingsFrom, other, () => {
            NineSlice.CopySettingsFrom(other.NineSlice);
            DockedChildren.CopySettingsFrom(other.DockedChildren);
            StateEnabledTextRenderer.CopySettingsFrom(other.StateEnabledTextRenderer);
            StateDisabledTextRenderer.CopySettingsFrom(other.StateDisabledTextRenderer);
            FocusController.CopySettingsFrom(other.FocusController);
            TextEditController.CopySettingsFrom(other.TextEditController);
            TextCaretRenderer.CopySettingsFrom(other.TextCaretRenderer);
            MouseTextSelector.CopySettingsFrom(other.MouseTextSelector);
            FieldStyle = other.FieldStyle;
            BlockOtherInputWhileFocused = other.BlockOtherInputWhileFocused;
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
        field.TextCaretRenderer.CaretColor = Color.White;

        field.TextEditController.AllowNewLines = style is Style.MultiLine or Style.MultiLineWrapped;
        field.MaxLines = field.TextEditController.AllowNewLines ? int.MaxValue : 1;
        return field;
    }

    /// <summary>
    /// Starts blocking other input when the field is focused with BlockOtherInputWhileFocused set,
    /// and stops when either goes; the filter set before is put back once no field blocks.
    /// </summary>
    private void UpdateInputBlock() {
        bool block = _blockOtherInputWhileFocused && FocusController.IsFocused;
        if (block == _blocking || App.Input is null) {
            return;
        }
        _blocking = block;
        if (block) {
            if (s_blockingFields++ == 0) {
                s_filterBeforeBlocking = App.Input.InputFilter;
            }
            App.Input.InputFilter = s_keyboardBlock;
        }
        else if (--s_blockingFields == 0) {
            if (App.Input.InputFilter == s_keyboardBlock) {
                App.Input.InputFilter = s_filterBeforeBlocking;
            }
            s_filterBeforeBlocking = null;
        }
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

    /// <summary>
    /// Refuses the keyboard's keys, lets the mouse buttons through.
    /// </summary>
    private sealed class KeyboardBlockFilter : IInputFilter {
        public bool AllowsInput(InputButtonID button) => button >= InputButtonID.MouseLeft;
    }
}
