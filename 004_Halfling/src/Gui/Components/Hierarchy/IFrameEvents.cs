using System;

namespace Halfling.Gui.Components.Hierarchy;

/// <summary>
/// The per-frame events a widget parent raises for its descendants. Children subscribe only while
/// someone below them listens, so branches nobody listens to cost nothing per frame.
/// </summary>
public interface IFrameEvents {

    event EventHandler<EventArgs>? BeforeFrameDrawDescendants;
    event EventHandler<EventArgs>? AfterFrameDrawDescendants;
    event EventHandler<EventArgs>? BeforeFrameInputDescendants;
    event EventHandler<EventArgs>? AfterFrameInputDescendants;
}
