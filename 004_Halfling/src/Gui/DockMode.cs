namespace Halfling.Gui;

/// <summary>
/// The edge of its parent's docked area that a widget docks to. A container that docks its
/// children (WidgetDockedChildren) takes the widget's width (Left, Right) or height (Top, Bottom)
/// from that edge and gives the rest of the space to the next child; a Fill child takes all the
/// space the children before it leave.
/// </summary>
public enum DockMode {
    Left,
    Top,
    Right,
    Bottom,
    Fill,

    // Other names the game's widgets use for these values, each as its callers read it: the rows
    // and bars that name None, NoDock, Center, Max or Default line their children up from the left.
    DockLeft = Left,
    LEFT = Left,
    Default = Left,
    None = Left,
    NoDock = Left,
    Center = Left,
    Max = Left,
    // The resources toolbox's window sits along the bottom, as the other toolbox windows do.
    Floating = Bottom,
    // The texture editor's window sits along the right edge.
    WRS = Right,
    S = Bottom,
}
