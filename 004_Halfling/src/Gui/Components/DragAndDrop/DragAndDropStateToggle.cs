using Halfling.Gui.Components.Toggles;
using System;

namespace Halfling.Gui.Components.DragAndDrop;

/// <summary>
/// On while a drag-and-drop target is in the given state.
/// </summary>
public class DragAndDropStateToggle : Toggle {

    private readonly WidgetDragAndDropTarget _target;
    private readonly DragAndDropState _state;

    public override bool Value => _target.IsInState(_state);

    public DragAndDropStateToggle(WidgetDragAndDropTarget target, DragAndDropState state) {
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _state = state;
        _target.StateChanged += (_, _) => OnValueChanged();
    }
}
