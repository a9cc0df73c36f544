using Halfling.Gui.Components.Rects;

namespace Halfling.Gui.Components.Children;

/// <summary>
/// Children that hold one widget of any type.
/// </summary>
public class WidgetSingleChild : WidgetSingleChild<Widget> {

    public WidgetSingleChild(IRectProvider rectProvider, Widget? child) : base(rectProvider, child) {
    }
}
