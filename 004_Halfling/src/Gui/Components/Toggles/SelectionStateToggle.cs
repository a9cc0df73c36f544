using Halfling.Gui.Components.Selection;
using System;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// True while the provider is selected (or, with selected false, while it is not).
/// </summary>
public class SelectionStateToggle : Toggle {

    private readonly ISelectionStateProvider _provider;
    private readonly bool _selected;

    public override bool Value => _provider.IsSelected == _selected;

    public SelectionStateToggle(ISelectionStateProvider provider, bool isIncluded = true) {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _selected = isIncluded;
        _provider.Selected += (_, _) => OnValueChanged();
        _provider.Deselected += (_, _) => OnValueChanged();
    }
}
