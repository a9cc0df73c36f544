using Halfling.Events;
using System;

namespace Halfling.Gui.Components.Text;

/// <summary>
/// A text provider that holds its text.
/// </summary>
public class SimpleTextProvider : IModifiableTextProvider {

    public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

    private string _text;

    /// <summary>
    /// Gets or sets the text; null is stored as the empty string. A different text raises
    /// TextChanged.
    /// </summary>
    public string Text {
        get => _text;
        set {
            value ??= "";
            if (value != _text) {
                string old = _text;
                _text = value;
                TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(old, value));
            }
        }
    }

    public SimpleTextProvider(string text = "") {
        _text = text ?? "";
    }
}
