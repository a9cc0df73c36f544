using System;

namespace Halfling.Gui.Components.Input;

/// <summary>
/// The input state of a widget as WidgetInputStateController sees it. Exactly one flag is current;
/// the flags combine in InputStateToggle to name a set of states.
/// </summary>
[Flags]
public enum InputState {
    None = 0,

    /// <summary>Input-enabled, the mouse is not over the widget.</summary>
    Normal = 1 << 0,

    /// <summary>The mouse is over the widget and no press is going on.</summary>
    Highlighted = 1 << 1,

    /// <summary>The interaction button was pressed on the widget and is still held.</summary>
    Pressed = 1 << 2,

    /// <summary>The widget's hotkey is held.</summary>
    HotkeyPressed = 1 << 3,

    /// <summary>The widget is active but its input is not.</summary>
    Disabled = 1 << 4,

    /// <summary>The controller is inactive while the widget's input is enabled.</summary>
    Inactive = 1 << 5,

    /// <summary>The controller is inactive and the widget's input is disabled too.</summary>
    InactiveDisabled = 1 << 6,

    All = Normal | Highlighted | Pressed | HotkeyPressed | Disabled | Inactive | InactiveDisabled,

    /// <summary>Input-enabled and at rest (neither highlighted nor pressed): the same as Normal.</summary>
    Active = Normal,

    // Other names the game's widgets use for these values.
    Dragging = Pressed,
    JustPressed = Pressed,
    High = Highlighted,
    Hovered = Highlighted,
    MouseOver = Highlighted,
}
