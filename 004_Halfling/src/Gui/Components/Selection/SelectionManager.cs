using Halfling.Input;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Selection;

/// <summary>
/// Groups selection controllers so that at most MaxSelected of their widgets are selected at once
/// (the oldest selection gives way, or the new one is refused, per MaxSelectedMode) and, once
/// MinSelected are selected, no deselecting goes below it. Enumerates the selected widgets in the
/// order they were selected.
/// </summary>
public class SelectionManager : ISelectionManager {

    public event EventHandler<WidgetEventArgs>? WidgetSelected;
    public event EventHandler<WidgetEventArgs>? WidgetDeselected;

    /// <summary>
    /// Occurs when a selected widget is clicked again and stays selected.
    /// </summary>
    public event EventHandler<WidgetEventArgs>? WidgetReSelected;

    private readonly List<WidgetSelectionController> _selected = new();

    public int MaxSelected { get; set; } = 1;

    public int MinSelected { get; set; }

    public MaxSelectedMode MaxSelectedMode { get; set; } = MaxSelectedMode.DeselectExisting;

    /// <summary>
    /// Gets or sets whether a new selection that makes an earlier one give way is made before or
    /// after the earlier one is deselected.
    /// </summary>
    public SelectionChangeOrder SelectionChangeOrder { get; set; } = SelectionChangeOrder.OldToNew;

    public int SelectedCount => _selected.Count;

    /// <summary>
    /// Gets a selected widget by the order of selection: 0 is the one selected earliest.
    /// </summary>
    public Widget this[int index] => _selected[index].Widget!;

    /// <summary>
    /// Deselects every selected widget, whatever MinSelected says.
    /// </summary>
    public void ClearSelected() {
        foreach (WidgetSelectionController controller in _selected.ToArray()) {
            controller.SetSelected(false);
        }
    }

    /// <summary>
    /// Deselects the widget if it is selected here, whatever MinSelected says.
    /// </summary>
    public void DeselectWidget(Widget widget) {
        _selected.Find(c => c.Widget == widget)?.SetSelected(false);
    }

    public IEnumerator<Widget> GetEnumerator() {
        foreach (WidgetSelectionController controller in _selected.ToArray()) {
            if (controller.Widget is not null) {
                yield return controller.Widget;
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Whether the controller may become selected; with the group full it makes room when the
    /// mode allows.
    /// </summary>
    internal bool MakeRoomFor(WidgetSelectionController controller) {
        if (_selected.Count < MaxSelected) {
            return true;
        }
        if (MaxSelectedMode == MaxSelectedMode.IgnoreNew || _selected.Count == 0) {
            return false;
        }
        if (SelectionChangeOrder == SelectionChangeOrder.NewToOld) {
            // The earlier selections give way in FinishSelecting, once the new one is selected.
            return true;
        }
        while (_selected.Count >= MaxSelected && _selected.Count > 0) {
            _selected[0].SetSelected(false);
        }
        return true;
    }

    /// <summary>
    /// After a selection made NewToOld: deselects the earliest selections until the group holds
    /// no more than MaxSelected.
    /// </summary>
    internal void FinishSelecting(WidgetSelectionController controller) {
        while (_selected.Count > MaxSelected && _selected.Count > 0 && _selected[0] != controller) {
            _selected[0].SetSelected(false);
        }
    }

    internal bool CanDeselect(WidgetSelectionController controller) {
        return _selected.Count > MinSelected;
    }

    internal void OnSelected(WidgetSelectionController controller) {
        if (!_selected.Contains(controller)) {
            _selected.Add(controller);
            WidgetSelected?.Invoke(this, new WidgetEventArgs(controller.Widget!));
        }
    }

    internal void OnDeselected(WidgetSelectionController controller) {
        if (_selected.Remove(controller)) {
            WidgetDeselected?.Invoke(this, new WidgetEventArgs(controller.Widget!));
        }
    }

    internal void OnReSelected(WidgetSelectionController controller) {
        WidgetReSelected?.Invoke(this, new WidgetEventArgs(controller.Widget!));
    }
}
