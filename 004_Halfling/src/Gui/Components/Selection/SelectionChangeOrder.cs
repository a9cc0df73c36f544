namespace Halfling.Gui.Components.Selection;

/// <summary>
/// When a new selection makes an earlier one give way (a full <see cref="SelectionManager"/> whose
/// MaxSelectedMode is DeselectExisting), which happens first.
/// </summary>
public enum SelectionChangeOrder {
    /// <summary>The earlier widget is deselected, then the new one selected.</summary>
    OldToNew,

    /// <summary>The new widget is selected, then the earlier one deselected, so the group is never
    /// without a selection in between.</summary>
    NewToOld,

    // Another name the game's widgets use for this value.
    NewToOldN = NewToOld,
}
