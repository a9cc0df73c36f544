using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>
/// A ScrollBox of any widgets.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ScrollBox : ScrollBox<Widget> {

    private static ScrollBox? p_default;

    /// <summary>
    /// The template new ScrollBox() copies from: a LayoutBox look, with each scroll bar shown only
    /// while needed.
    /// </summary>
    public static new ScrollBox Default {
        get {
            if (p_default is null) {
                p_default = new ScrollBox(null);
                p_default.CopySettingsFrom(LayoutBox.Default);
                p_default.HorizontalScrollBar.CopySettingsFrom(ScrollBar.DefaultHorizontal);
                p_default.VerticalScrollBar.CopySettingsFrom(ScrollBar.DefaultVertical);
                // The bars dock along the bottom and the right, as the constructor docks them.
                p_default.HorizontalScrollBar.DockMode = DockMode.Bottom;
                p_default.VerticalScrollBar.DockMode = DockMode.Right;
                p_default.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNeeded;
                p_default.ScrollBarController.ShowVertical = ScrollBarShowMode.WhenNeeded;
                p_default.Children.ClipChildren = true;
            }
            return p_default;
        }
        set => p_default = value;
    }

    public ScrollBox(ScrollBox<Widget>? copySettingsFrom) : base(copySettingsFrom) {
    }

    public ScrollBox() : this(Default) {
    }
}
