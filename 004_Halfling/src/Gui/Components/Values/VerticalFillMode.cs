namespace Halfling.Gui.Components.Values;

/// <summary>
/// How a filled rect grows across its height as its value rises.
/// </summary>
public enum VerticalFillMode {
    /// <summary>Always the full height, whatever the value.</summary>
    AlwaysFull,
    /// <summary>Grows from the top edge.</summary>
    TopToBottom,
    /// <summary>Grows from the bottom edge.</summary>
    BottomToTop,
    /// <summary>Grows out from the center to both edges.</summary>
    CenterOut,
}
