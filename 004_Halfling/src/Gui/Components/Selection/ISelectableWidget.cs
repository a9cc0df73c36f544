namespace Halfling.Gui.Components.Selection;

/// <summary>
/// A widget that can be selected, through its selection controller.
/// </summary>
public interface ISelectableWidget {

    WidgetSelectionController SelectionController { get; }
}
