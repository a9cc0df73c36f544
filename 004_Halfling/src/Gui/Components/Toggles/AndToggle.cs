using System;
using System.Linq;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// True while all of its toggles are true.
/// </summary>
public class AndToggle : Toggle {

    private readonly IToggle[] _toggles;

    public override bool Value => _toggles.All(t => t.Value);

    public AndToggle(params IToggle[] toggles) {
        _toggles = toggles ?? throw new ArgumentNullException(nameof(toggles));
        foreach (IToggle toggle in _toggles) {
            toggle.ValueChanged += (_, _) => OnValueChanged();
        }
    }
}
