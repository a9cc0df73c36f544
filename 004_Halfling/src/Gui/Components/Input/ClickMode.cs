namespace Halfling.Gui.Components.Input;

/// <summary>
/// When a WidgetClickController clicks: when the press completes (released over the widget), or
/// as soon as it is pressed.
/// </summary>
public enum ClickMode {
    OnRelease,
    OnPress,

    // Other names the game's widgets use for these values.
    Release = OnRelease,
    OnUp = OnRelease,
    Click = OnRelease,
    Single = OnRelease,
    PressReleaseInside = OnRelease,
    RightReleased = OnRelease,
    Invocation = OnRelease,
    EnabledOnly = OnRelease,
    ToggleSelect = OnRelease,
    AlwaysWhenPressed = OnPress,
    Press = OnPress,
    OnDown = OnPress,
    Immediate = OnPress,
    OnPressAndRepeat = OnPress,
}
