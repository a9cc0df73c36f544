using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// Ties the active state of widgets and components to toggles: while a target has a toggle here,
/// its Active follows the toggle's value.
/// </summary>
public class ActiveStateToggleCollection {

    private readonly Dictionary<IActiveStateToggled, IToggle> _toggles = new();
    private readonly Dictionary<IActiveStateToggled, EventHandler<EventArgs>> _handlers = new();

    /// <summary>
    /// Gets or sets the toggle that drives the target. Setting one applies its value at once and
    /// replaces any earlier toggle of the target.
    /// </summary>
    public IToggle this[IActiveStateToggled target] {
        get => _toggles[target];
        set {
            if (target is null) throw new ArgumentNullException(nameof(target));
            if (value is null) throw new ArgumentNullException(nameof(value));

            Remove(target);

            EventHandler<EventArgs> handler = (_, _) => target.Active = value.Value;
            _toggles[target] = value;
            _handlers[target] = handler;
            value.ValueChanged += handler;
            target.Active = value.Value;
        }
    }

    /// <summary>
    /// Stops driving the target; its Active keeps its current value.
    /// </summary>
    public bool Remove(IActiveStateToggled target) {
        if (_toggles.TryGetValue(target, out IToggle? toggle)) {
            toggle.ValueChanged -= _handlers[target];
            _toggles.Remove(target);
            _handlers.Remove(target);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Applies every toggle's current value to its target again.
    /// </summary>
    public void RefreshAll() {
        foreach (KeyValuePair<IActiveStateToggled, IToggle> pair in _toggles) {
            pair.Key.Active = pair.Value.Value;
        }
    }
}
