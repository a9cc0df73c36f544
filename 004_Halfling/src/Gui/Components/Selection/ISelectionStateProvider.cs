using System;

namespace Halfling.Gui.Components.Selection;

/// <summary>
/// Something that is selected or not and tells when that changes.
/// </summary>
public interface ISelectionStateProvider {

    event EventHandler<EventArgs>? Selected;
    event EventHandler<EventArgs>? Deselected;

    bool IsSelected { get; }
}
