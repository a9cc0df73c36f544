namespace Halfling.Gui;

/// <summary>
/// The edge of its parent's docked area that a widget docks to. A container that docks its
/// children (WidgetDockedChildren) takes the widget's width (Left, Right) or height (Top, Bottom)
/// from that edge and gives the rest of the space to the next child.
/// </summary>
public enum DockMode {
    Left,
    Top,
    Right,
    Bottom,

    // Other names the game's widgets use for these values.
    DockLeft = Left,
    LEFT = Left,
    Default = Left,
    None = Left,
    NoDock = Left,
    Floating = Left,
    Center = Left,
    Fill = Left,
    Max = Left,
    WRS = Left,
    S = Bottom,
}
