namespace Halfling.Gui;

/// <summary>
/// When a scroll box shows one of its scroll bars.
/// </summary>
public enum ScrollBarShowMode {

    /// <summary>
    /// The bar is never shown.
    /// </summary>
    Never,

    /// <summary>
    /// The bar is shown only while the contents do not fit on its axis.
    /// </summary>
    WhenNeeded,

    /// <summary>
    /// The bar is always shown.
    /// </summary>
    Always,

    // Other names the game's widgets use for these values.
    Auto = WhenNeeded,
    Dynamic = WhenNeeded,
    Equilibrium = WhenNeeded,
    IfNeeded = WhenNeeded,
    OnContentOverflow = WhenNeeded,
    OnlyWhenNeeded = WhenNeeded,
    SelfAndContents = WhenNeeded,
    TargetOverflowing = WhenNeeded,
    WhenContentOverflows = WhenNeeded,
    WhenNecessary = WhenNeeded,
    Off = Never,
    On = Always,
    Unconditional = Always,
}
