namespace Halfling.Gui.Components.Triggers;

/// <summary>
/// A reaction tied to a widget's events (clicked, activated, focused...), held by the widget's
/// WidgetTriggerManager.
/// </summary>
public interface IWidgetTrigger {

    /// <summary>
    /// Called when the trigger is added to a widget's triggers.
    /// </summary>
    void OnAttached(Widget widget);

    /// <summary>
    /// Called when the trigger is removed from a widget's triggers.
    /// </summary>
    void OnDetached(Widget widget);

    /// <summary>
    /// Gets a copy for another widget, with the same reaction and no widget.
    /// </summary>
    IWidgetTrigger Clone();
}
