namespace Halfling.Gui;

/// <summary>
/// A corner of a rect.
/// </summary>
public enum Corner {
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
