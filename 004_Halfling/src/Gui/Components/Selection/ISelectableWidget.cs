namespace Halfling.Gui.Components.Selection;

/// <summary>
/// A widget that can be selected: a ListBox puts it in its selection group and selects it through
/// these.
/// </summary>
public interface ISelectableWidget {

    ISelectionManager? SelectionManager { set; }

    bool IsSelected { set; }
}
