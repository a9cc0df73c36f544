using System.Collections.Generic;
using Halfling.Gui;
using Halfling.Gui.Components.Selection;
using Xunit;

namespace Tests.Engine.Gui;

[Collection("Gui")]
public class SelectionTests
{
    /// <summary>
    /// In a group of one, a new selection makes the earlier one give way: OldToNew deselects it
    /// first, NewToOld selects the new one first, so the group is never empty in between.
    /// </summary>
    [Theory]
    [InlineData(SelectionChangeOrder.OldToNew, "+a -a +b")]
    [InlineData(SelectionChangeOrder.NewToOld, "+a +b -a")]
    public void ANewSelectionReplacesTheOldInTheGroupsOrder(SelectionChangeOrder order, string expected)
    {
        var manager = new SelectionManager { MaxSelected = 1, SelectionChangeOrder = order };
        var a = new SelectableButton { UserData = "a" };
        var b = new SelectableButton { UserData = "b" };
        var events = new List<string>();
        manager.WidgetSelected += (_, e) => events.Add("+" + e.Widget.UserData);
        manager.WidgetDeselected += (_, e) => events.Add("-" + e.Widget.UserData);
        a.SelectionController.SelectionManager = manager;
        b.SelectionController.SelectionManager = manager;

        a.SelectionController.AttemptToSelect();
        b.SelectionController.AttemptToSelect();

        Assert.Equal(expected, string.Join(" ", events));
        Assert.Equal(1, manager.SelectedCount);
        Assert.Same(b, manager[0]);
        Assert.False(a.IsSelected);
    }
}
