/*
 * Reports whether a widget's SelfActive matches the wanted state, raising ValueChanged on each
 * SelfActivated or SelfDeactivated so listeners reread Value.
 */
using System;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// On while a widget's SelfActive equals <c>active</c>.
/// </summary>
public class SelfActiveStateToggle : Toggle {

    private readonly Widget _widget;
    private readonly bool _active;

    /// <summary>
    /// With active false, Value is true while SelfActive is off.
    /// </summary>
    public override bool Value => _widget.SelfActive == _active;

    public SelfActiveStateToggle(Widget widget, bool active = true) {
        _widget = widget ?? throw new ArgumentNullException(nameof(widget));
        _active = active;
        _widget.SelfActivated += (_, _) => OnValueChanged();
        _widget.SelfDeactivated += (_, _) => OnValueChanged();
    }
}
