namespace Halfling.Gui;

/// <summary>
/// How a widget's auto-size controller treats one axis of the widget's size.
/// </summary>
public enum AutoSizeMode {

    /// <summary>
    /// The axis is not auto-sized; the widget's own size counts as its desired size.
    /// </summary>
    Disable,

    /// <summary>
    /// The widget's size on this axis follows its desired size.
    /// </summary>
    Enable,

    /// <summary>
    /// The desired size is worked out and reported to the parent, but the widget's size is left
    /// alone.
    /// </summary>
    CalculateOnly,
}
