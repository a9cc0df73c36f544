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
}
