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

    // Other names the game's widgets use for these values, each as its callers read it. Panels
    // and bars over the world (the HUD's root, the toolboxes, the rows of buttons) let the mouse
    // through where none of their children reacts, so their buttons still block it.
    None = Default,
    ClickThrough = Default,
    Disabled = Default,
    DontBlockInput = Default,
    IgnoreAll = Default,
    Inactive = Default,
    InactivePassThrough = Default,
    Inside = Default,
    NoBlock = Default,
    BlockAll = Always,
    BlockMouse = Always,
    ButtonsAndDropsCapturing = Always,
    ButtonsAndReleases = Always,
    MouseOverBlocking = Always,
    OnlyWhenMouseOver = Always,
    SelfAndParents = Always,
    ThisWidget = Always,
    Passive = Never,
    Transparent = Never,
    // The in-game chat box blocks the mouse only while it is open for typing.
    BlockNone = Always,
    BlockInputsBelow = Never,
}
