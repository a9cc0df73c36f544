namespace Halfling.Gui;

/// <summary>
/// How a filled rect grows across its width as its value rises.
/// </summary>
public enum HorizontalFillMode {
    /// <summary>Always the full width, whatever the value.</summary>
    AlwaysFull,
    /// <summary>Grows from the left edge.</summary>
    LeftToRight,
    /// <summary>Grows from the right edge.</summary>
    RightToLeft,
    /// <summary>Grows out from the center to both edges.</summary>
    CenterOut,
    /// <summary>The mirror of LeftToRight: grows from the right edge.</summary>
    InverseLeftToRight = RightToLeft,
}
