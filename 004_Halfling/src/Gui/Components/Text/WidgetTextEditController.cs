using Halfling.Input;
using System;

namespace Halfling.Gui.Components.Text;

/// <summary>
/// While active, takes the characters typed on the keyboard before each input frame and edits the
/// text with them: a printable character replaces the selection (or is inserted at the caret),
/// backspace and delete remove the selection or the character before or after the caret, and a new
/// line is inserted only when AllowNewLines is set and MaxLines allows another line. MaxTextLength
/// caps the text's length, and CharFilter, when set, decides which characters may go where.
/// </summary>
public class WidgetTextEditController : WidgetComponent {

    /// <summary>The character the keyboard queues for the Delete key.</summary>
    public const char DeleteChar = '\u0010';

    /// <summary>
    /// Occurs when a new line is typed but not inserted.
    /// </summary>
    public event EventHandler<EventArgs>? EnterPressed;

    private readonly IModifiableTextProvider _textProvider;
    private readonly WidgetTextSelection _selection;
    private bool _listening;

    public bool AllowNewLines { get; set; }

    public int MaxLines { get; set; } = int.MaxValue;

    public int MaxTextLength { get; set; } = int.MaxValue;

    /// <summary>
    /// Gets or sets the test a typed character must pass (given the text and the index it would go
    /// to), or null to accept any.
    /// </summary>
    public CharFilter? CharFilter { get; set; }

    public WidgetTextEditController(IModifiableTextProvider textProvider, WidgetTextSelection selection) {
        _textProvider = textProvider ?? throw new ArgumentNullException(nameof(textProvider));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
    }

    public void CopySettingsFrom(WidgetTextEditController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        AllowNewLines = other.AllowNewLines;
        MaxLines = other.MaxLines;
        MaxTextLength = other.MaxTextLength;
        CharFilter = other.CharFilter;
    }

    /// <summary>
    /// Applies one typed character to the text.
    /// </summary>
    public void Type(char c) {
        string text = _textProvider.Text;
        int start = _selection.SelectionStart;
        int length = _selection.SelectionLength;
        if (length == 0) {
            start = _selection.CaretIndex;
        }

        switch (c) {
            case '\b':
                if (length == 0) {
                    if (start == 0) return;
                    start--;
                    length = 1;
                }
                Replace(text, start, length, "");
                return;

            case DeleteChar:
                if (length == 0) {
                    if (start >= text.Length) return;
                    length = 1;
                }
                Replace(text, start, length, "");
                return;

            case '\r':
            case '\n':
                int lines = 1;
                foreach (char ch in text) {
                    if (ch == '\n') lines++;
                }
                if (!AllowNewLines || lines >= MaxLines) {
                    EnterPressed?.Invoke(this, EventArgs.Empty);
                    return;
                }
                c = '\n';
                break;

            default:
                if (char.IsControl(c)) return;
                break;
        }

        if (text.Length - length + 1 > MaxTextLength) {
            return;
        }
        if (CharFilter is not null && !CharFilter(text.Remove(start, length), start, c)) {
            return;
        }
        Replace(text, start, length, c.ToString());
    }

    private void Replace(string text, int start, int length, string insert) {
        _textProvider.Text = text.Remove(start, length).Insert(start, insert);
        _selection.SetCaret(start + insert.Length);
    }

    protected override void OnComponentActivated() {
        if (!_listening && Widget is not null) {
            _listening = true;
            Widget.BeforeFrameInput += OnBeforeFrameInput;
        }
    }

    protected override void OnComponentDeactivated() {
        if (_listening && Widget is not null) {
            _listening = false;
            Widget.BeforeFrameInput -= OnBeforeFrameInput;
        }
    }

    protected override void OnComponentDetached(Widget widget) {
        if (_listening) {
            _listening = false;
            widget.BeforeFrameInput -= OnBeforeFrameInput;
        }
    }

    private void OnBeforeFrameInput(object? sender, EventArgs e) {
        if (!IsActive || App.Keyboard is null) {
            return;
        }
        while (App.Keyboard.TypedCharacterCount > 0) {
            Type(App.Keyboard.DequeueTypedChar());
        }
    }
}
