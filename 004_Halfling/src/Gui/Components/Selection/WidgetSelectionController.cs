using Halfling.Gui.Components.Input;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Selection;

/// <summary>
/// Holds whether a widget is selected. With a click controller, a click selects an unselected
/// widget (when EnableSelect) and deselects a selected one (when EnableDeselect).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetSelectionController : WidgetComponent, ISelectionStateProvider {

    public event EventHandler<EventArgs>? Selected;
    public event EventHandler<EventArgs>? Deselected;

    /// <summary>
    /// Occurs after either Selected or Deselected.
    /// </summary>
    public event EventHandler<EventArgs>? SelectionChanged;

    private bool _isSelected;
    private SelectionManager? p_selectionManager;

    /// <summary>
    /// Gets or sets the group this widget's selection belongs to, or null. Leaving a group
    /// deselects the widget. The group is a <see cref="Selection.SelectionManager"/>.
    /// </summary>
    public ISelectionManager? SelectionManager {
        get => p_selectionManager;
        set {
            if (value != p_selectionManager) {
                SetSelected(false);
                p_selectionManager = (SelectionManager?)value;
            }
        }
    }

    public bool IsSelected => _isSelected;

    /// <summary>
    /// Gets or sets whether clicking selects the widget.
    /// </summary>
    [Serialize(Optional = true)]
    public bool EnableSelect { get; set; } = true;

    /// <summary>
    /// Gets or sets whether clicking a selected widget deselects it.
    /// </summary>
    [Serialize(Optional = true)]
    public bool EnableDeselect { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the widget is deselected when the controller stops being active.
    /// </summary>
    [Serialize(Optional = true)]
    public bool DeselectWhenDeactivated { get; set; }

    public WidgetSelectionController(WidgetClickController? clickController) {
        if (clickController is not null) {
            clickController.Clicked += OnClicked;
        }
    }

    public void CopySettingsFrom(WidgetSelectionController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        EnableSelect = other.EnableSelect;
        EnableDeselect = other.EnableDeselect;
        DeselectWhenDeactivated = other.DeselectWhenDeactivated;
    }

    /// <summary>
    /// Selects the widget if it is not selected. Returns whether it is selected afterwards.
    /// </summary>
    public bool AttemptToSelect() {
        SetSelected(true);
        return _isSelected;
    }

    /// <summary>
    /// Deselects the widget if it is selected. Returns whether it is deselected afterwards.
    /// </summary>
    public bool AttemptToDeselect() {
        SetSelected(false);
        return !_isSelected;
    }

    /// <summary>
    /// Sets the selection state directly, whatever EnableSelect and EnableDeselect say. In a
    /// selection group, a selection the full group refuses does not happen.
    /// </summary>
    public void SetSelected(bool selected) {
        if (selected == _isSelected) {
            return;
        }
        if (selected && p_selectionManager is not null && !p_selectionManager.MakeRoomFor(this)) {
            return;
        }

        _isSelected = selected;
        if (selected) {
            p_selectionManager?.OnSelected(this);
            Selected?.Invoke(this, EventArgs.Empty);
        }
        else {
            p_selectionManager?.OnDeselected(this);
            Deselected?.Invoke(this, EventArgs.Empty);
        }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        if (selected) {
            p_selectionManager?.FinishSelecting(this);
        }
    }

    protected override void OnComponentDeactivated() {
        if (DeselectWhenDeactivated) {
            SetSelected(false);
        }
    }

    private void OnClicked(object? sender, EventArgs e) {
        if (!IsActive) {
            return;
        }
        if (!_isSelected) {
            if (EnableSelect) {
                SetSelected(true);
            }
        }
        else if (EnableDeselect && (p_selectionManager?.CanDeselect(this) ?? true)) {
            SetSelected(false);
        }
        else {
            p_selectionManager?.OnReSelected(this);
        }
    }
}
