namespace Halfling.Gui.Components.DragAndDrop;

/// <summary>
/// A state of a drag-and-drop target, for DragAndDropStateToggle.
/// </summary>
public enum DragAndDropState {
    /// <summary>A drag is in progress, from any source.</summary>
    Dragging,
    /// <summary>A drag that the target accepts is in progress.</summary>
    ActiveByDrop,
    /// <summary>A drag that the target accepts is in progress, and the mouse is not over the target.</summary>
    MatchingNotHovering,
    /// <summary>A drag that the target accepts is in progress, and the mouse is over the target.</summary>
    MatchingAndHovering,
}
