/*
 * Cycles the part's toggle mode on each click, wiring its own Clicked event to the base CycleMode;
 * the command card and rules go straight to the base.
 */
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Toggles;

namespace Garvetix.Game.Gui;

/// <summary>Button that toggles through a cycle of modes when clicked.</summary>
class PartCycledToggleButton : BasePartToggleButton
{
    public PartCycledToggleButton(BaseCommandCard commandCard, PartToggleGuiRules rules) : base(commandCard, rules)
    {
        Clicked += OnClicked;
    }

    void OnClicked(object sender, EventArgs e)
    {
        CycleMode();
    }
}
