using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Toggles;

namespace Garvetix.Game.Gui;

/// <summary>Button that toggles through a cycle of modes when clicked.</summary>
class PartCycledBuildToggleButton : BasePartBuildToggleButton
{
    /// <summary>
    /// Each click steps to the next mode through the base class; no choice list or popout is built
    /// here.
    /// </summary>
    public PartCycledBuildToggleButton(PartToggleGuiRules rules) : base(rules)
    {
        Clicked += OnClicked;
    }

    void OnClicked(object sender, EventArgs e) {
        CycleMode();
    }
}
