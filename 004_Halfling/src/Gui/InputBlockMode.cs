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

    // Other names the game's widgets use for these values.
    BlockAll = Always,
    BlockInputsBelow = Always,
    BlockMouse = Always,
    ButtonsAndDropsCapturing = Always,
    ButtonsAndReleases = Always,
    Inside = Always,
    MouseOverBlocking = Always,
    OnlyWhenMouseOver = Always,
    SelfAndParents = Always,
    ThisWidget = Always,
    BlockNone = Never,
    ClickThrough = Never,
    Disabled = Never,
    DontBlockInput = Never,
    IgnoreAll = Never,
    Inactive = Never,
    InactivePassThrough = Never,
    NoBlock = Never,
    None = Never,
    Passive = Never,
    Transparent = Never,
}
