using System;

namespace Halfling.Gui.Components.Hierarchy;

/// <summary>
/// The active, input and rendering state of a widget or other widget parent, which its children
/// follow.
/// </summary>
public interface IWidgetStatus {

    event EventHandler<EventArgs>? Activated;
    event EventHandler<EventArgs>? Deactivated;
    event EventHandler<EventArgs>? InputActivated;
    event EventHandler<EventArgs>? InputDeactivated;
    event EventHandler<EventArgs>? RenderingActivated;
    event EventHandler<EventArgs>? RenderingDeactivated;

    bool IsActive { get; }
    bool IsInputActive { get; }
    bool IsRenderingActive { get; }
}
