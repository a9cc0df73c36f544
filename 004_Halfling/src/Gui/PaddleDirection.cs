namespace Halfling.Gui;

/// <summary>
/// Which way a scroll bar's paddle moves as the value grows.
/// </summary>
public enum PaddleDirection {
    LeftToRight,
    RightToLeft,
    TopToBottom,
    BottomToTop,
}
