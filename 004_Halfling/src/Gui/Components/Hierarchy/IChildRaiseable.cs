namespace Halfling.Gui.Components.Hierarchy;

/// <summary>
/// A widget parent whose children can be brought to the front without knowing their type.
/// </summary>
public interface IChildRaiseable : IWidgetParent {

    /// <summary>
    /// Moves the child to the front, if it is a child here.
    /// </summary>
    void RaiseToFront(Widget child);
}
