using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Selection;

/// <summary>
/// A selection group, as a selectable widget is given it (see <see cref="SelectionManager"/>).
/// Enumerates the selected widgets.
/// </summary>
public interface ISelectionManager : IEnumerable<Widget> {

    event EventHandler<WidgetEventArgs>? WidgetSelected;

    event EventHandler<WidgetEventArgs>? WidgetDeselected;

    int SelectedCount { get; }

    void ClearSelected();
}
