using System;
using System.Linq;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// On while any of its toggles is on.
/// </summary>
public class OrToggle : Toggle {

    private readonly IToggle[] _toggles;

    public override bool Value => _toggles.Any(t => t.Value);

    public OrToggle(params IToggle[] toggles) {
        _toggles = toggles ?? throw new ArgumentNullException(nameof(toggles));
        foreach (IToggle toggle in _toggles) {
            toggle.ValueChanged += (_, _) => OnValueChanged();
        }
    }
}
