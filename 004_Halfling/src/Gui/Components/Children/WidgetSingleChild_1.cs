using Halfling.Gui.Components.Rects;

namespace Halfling.Gui.Components.Children;

/// <summary>
/// Children that hold one widget, anchored in the given rect (a widget's, a nine-slice's...).
/// </summary>
public class WidgetSingleChild<TChild> : WidgetChildren<TChild> where TChild : Widget {

    /// <summary>
    /// Gets or sets the child; null for none. Setting one replaces the current child.
    /// </summary>
    public TChild? Child {
        get => Count > 0 ? this[0] : null;
        set {
            if (value == Child) {
                return;
            }
            Clear();
            if (value != null) {
                Add(value);
            }
        }
    }

    public WidgetSingleChild(IRectProvider rectProvider, TChild? child) : base(rectProvider) {
        Child = child;
    }
}
