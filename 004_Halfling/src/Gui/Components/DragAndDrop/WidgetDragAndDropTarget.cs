using Halfling.Audio;
using Halfling.Gui.Components.Audio;
using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.DragAndDrop;

/// <summary>
/// Lets its widget receive drops: a drag released over the widget, from a source the
/// DropCondition accepts, raises ReceivedDrop (and plays DropSound).
/// </summary>
public class WidgetDragAndDropTarget : WidgetAudio {

    /// <summary>
    /// The targets attached to active widgets, which drops look through.
    /// </summary>
    internal static readonly List<WidgetDragAndDropTarget> s_activeTargets = new();

    private bool _matching;
    private bool _hovering;

    /// <summary>
    /// Occurs when a drop has been received.
    /// </summary>
    public event EventHandler<DragAndDropEventArgs>? ReceivedDrop;

    /// <summary>
    /// Occurs when the target's drag-and-drop state changes (a drag starts or ends, the mouse
    /// comes over the target or leaves it).
    /// </summary>
    public event EventHandler<EventArgs>? StateChanged;

    /// <summary>
    /// Gets or sets which drags are accepted, from the source widget and its data; null accepts
    /// all.
    /// </summary>
    public Func<Widget, object?, bool>? DropCondition { get; set; }

    /// <summary>
    /// Gets or sets the sound played when a drop is received; null for none.
    /// </summary>
    public ISoundEffect? DropSound { get; set; }

    public WidgetDragAndDropTarget(Func<Widget, object?, bool>? dropCondition = null) {
        DropCondition = dropCondition;
    }

    /// <summary>
    /// Gets whether the target is in a state.
    /// </summary>
    public bool IsInState(DragAndDropState state) {
        bool dragging = WidgetDragAndDropSource.CurrentDrag != null;
        return state switch {
            DragAndDropState.Dragging => dragging,
            DragAndDropState.ActiveByDrop => dragging && _matching,
            DragAndDropState.MatchingNotHovering => dragging && _matching && !_hovering,
            DragAndDropState.MatchingAndHovering => dragging && _matching && _hovering,
            _ => false,
        };
    }

    /// <summary>
    /// Gets whether a drag of <paramref name="data"/> from <paramref name="source"/> is accepted.
    /// </summary>
    public bool Accepts(Widget source, object? data) {
        return IsActive && (DropCondition?.Invoke(source, data) ?? true);
    }

    /// <summary>
    /// Called by the source as its drag goes on: the drag's source and the mouse location, or a
    /// null source when no drag is in progress.
    /// </summary>
    internal void RefreshState(Widget? dragSource, object? data, Geometry.Vector2 mouse) {
        bool matching = dragSource != null && Accepts(dragSource, data);
        bool hovering = matching && Widget != null && Widget.ScreenRect.Contains(mouse);
        _matching = matching;
        _hovering = hovering;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void Receive(Widget source, object? data) {
        PlaySound(DropSound);
        ReceivedDrop?.Invoke(this, new DragAndDropEventArgs(source, data));
    }

    protected override void OnComponentActivated() {
        s_activeTargets.Add(this);
    }

    protected override void OnComponentDeactivated() {
        s_activeTargets.Remove(this);
        _matching = false;
        _hovering = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
