using System;

namespace Halfling.Gui.Components.Text;

/// <summary>
/// The caret and the selected range of an editable text. The selection runs from SelectionStart
/// for SelectionLength characters; the caret sits at one of its ends.
/// </summary>
public class WidgetTextSelection : WidgetComponent {

    public event EventHandler<EventArgs>? SelectionChanged;

    private readonly ITextProvider _textProvider;

    public int CaretIndex { get; private set; }

    public int SelectionStart { get; private set; }

    public int SelectionLength { get; private set; }

    public WidgetTextSelection(ITextProvider textProvider) {
        _textProvider = textProvider ?? throw new ArgumentNullException(nameof(textProvider));
        _textProvider.TextChanged += (_, _) => Clamp();
    }

    /// <summary>
    /// Selects the whole text, with the caret at its end.
    /// </summary>
    public void SelectAll() {
        Set(0, _textProvider.Text.Length, _textProvider.Text.Length);
    }

    /// <summary>
    /// Places the caret at the index and clears the selection.
    /// </summary>
    public void SetCaret(int index) {
        index = Math.Clamp(index, 0, _textProvider.Text.Length);
        Set(index, 0, index);
    }

    /// <summary>
    /// Selects length characters from start, with the caret at the selection's end.
    /// </summary>
    public void Select(int start, int length) {
        int textLength = _textProvider.Text.Length;
        start = Math.Clamp(start, 0, textLength);
        length = Math.Clamp(length, 0, textLength - start);
        Set(start, length, start + length);
    }

    private void Clamp() {
        int textLength = _textProvider.Text.Length;
        int start = Math.Min(SelectionStart, textLength);
        int length = Math.Min(SelectionLength, textLength - start);
        Set(start, length, Math.Min(CaretIndex, textLength));
    }

    private void Set(int start, int length, int caret) {
        if (start != SelectionStart || length != SelectionLength || caret != CaretIndex) {
            SelectionStart = start;
            SelectionLength = length;
            CaretIndex = caret;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
