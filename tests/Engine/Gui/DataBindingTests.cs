using System.Linq;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Xunit;

namespace Tests.Engine.Gui;

/// <summary>
/// Children bound to a list data source follow its changes, one widget per item in the list's
/// order, and the binder maps items and widgets both ways.
/// </summary>
[Collection("Gui")]
public class DataBindingTests
{
    public DataBindingTests()
    {
        // Widgets take the mouse's button as their default interaction button.
        Halfling.App.Input = new ScriptedInput();
    }

    [Fact]
    public void BoundChildren_FollowTheDataSource()
    {
        var box = new LayoutBox(null) { Rect = new Rect(0, 0, 100, 100) };
        var header = new Label { Text = "header" };
        box.AddChild(header);
        var names = new ListDataSource<string>(false);
        names.Add("a");
        names.Add("c");
        var binder = box.Children.BindToData(names, name => new Label { Text = name });

        string Texts() => string.Join(",", box.Children.Select(w => ((Label)w).Text));
        Assert.Equal("header,a,c", Texts());

        names.Insert(1, "b");
        Assert.Equal("header,a,b,c", Texts());
        Assert.Equal("b", binder.GetDataForWidget(box.Children[2]));

        Widget oldC = binder.GetWidgetForData("c");
        names[2] = "d";
        Assert.Equal("header,a,b,d", Texts());
        Assert.False(binder.HasWidgetForData("c"));
        Assert.DoesNotContain(oldC, box.Children);

        names.RemoveAll(n => n != "b");
        Assert.Equal("header,b", Texts());
        Assert.Same(box.Children[1], binder.GetWidgetForData("b"));
    }
}
