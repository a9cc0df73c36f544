namespace Halfling.Gui;

/// <summary>
/// How a widget passes the mouse on to the widgets behind it.
/// </summary>
public enum InputBlockMode {

    /// <summary>
    /// The widget consumes the mouse only when one of its components reacts to it.
    /// </summary>
    Default,

    /// <summary>
    /// The widget consumes the mouse whenever the mouse is over it.
    /// </summary>
    Always,

    /// <summary>
    /// The widget never consumes the mouse, so it always passes through.
    /// </summary>
    Never,
}
