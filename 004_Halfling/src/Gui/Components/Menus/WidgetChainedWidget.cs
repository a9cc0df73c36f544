using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Menus;

/// <summary>
/// Chains another widget (a sub-menu, a pop-up) to its widget, so that checks over chained widgets
/// (focus, rendering) take it in.
/// </summary>
public class WidgetChainedWidget : WidgetComponent {

    private readonly Widget _chained;

    public WidgetChainedWidget(Widget chained) {
        _chained = chained ?? throw new ArgumentNullException(nameof(chained));
    }

    public override IEnumerable<Widget> GetChainedWidgets() {
        yield return _chained;
    }
}
