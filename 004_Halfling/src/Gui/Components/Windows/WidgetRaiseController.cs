using Halfling.Gui.Components.Hierarchy;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Windows;

/// <summary>
/// Raises its widget to the front of its parent when the interaction button is pressed on it.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetRaiseController : WidgetComponent {

    public void CopySettingsFrom(WidgetRaiseController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        base.CopySettingsFrom(other);
    }

    protected internal override bool OnMouseEntered() {
        return CheckPress();
    }

    protected internal override bool OnMouseStayed() {
        return CheckPress();
    }

    private bool CheckPress() {
        if (IsActive && Widget is not null && Widget.GlobalDefaultInteractionButton.WasPressed && Widget.Parent is IChildRaiseable parent) {
            parent.RaiseToFront(Widget);
        }
        return false;
    }
}
