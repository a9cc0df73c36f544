using Halfling.Gui.Components.Scrolling;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A LayoutBox whose Children scroll: they are clipped to the box, and a horizontal and a vertical
/// scroll bar, docked along the bottom and the right, scroll them. The mouse wheel scrolls the
/// vertical bar.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ScrollBox<TChild> : LayoutBox<TChild, Widget>
    where TChild : Widget {

    public ScrollBar HorizontalScrollBar { get; }

    public ScrollBar VerticalScrollBar { get; }

    public WidgetScrollBarController ScrollBarController { get; }

    public WidgetScrollWheelController ScrollWheelController { get; }

    public ScrollBox(ScrollBox<TChild>? copySettingsFrom) : base(null) {
        HorizontalScrollBar = new ScrollBar(null) { Name = nameof(HorizontalScrollBar), DockMode = DockMode.Bottom };
        DockedChildren.Add(HorizontalScrollBar);

        VerticalScrollBar = new ScrollBar(null) { Name = nameof(VerticalScrollBar), DockMode = DockMode.Right, BarDirection = ScrollBar.Direction.Vertical };
        DockedChildren.Add(VerticalScrollBar);

        Children.ClipChildren = true;

        ScrollBarController = new WidgetScrollBarController(Children, HorizontalScrollBar, VerticalScrollBar);
        Components.Add(ScrollBarController);

        ScrollWheelController = new WidgetScrollWheelController(VerticalScrollBar);
        Components.Add(ScrollWheelController);

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Copies from ScrollBox.Default, whatever the child type.
    /// </summary>
    public ScrollBox() : this(null) {
        CopySettingsFrom(ScrollBox.Default);
    }

    public void CopySettingsFrom<T>(ScrollBox<T> other)
        where T : Widget {

        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(_ => base.CopySettingsFrom(other), other, () => {
            HorizontalScrollBar.CopySettingsFrom(other.HorizontalScrollBar);
            VerticalScrollBar.CopySettingsFrom(other.VerticalScrollBar);
            ScrollBarController.CopySettingsFrom(other.ScrollBarController);
            ScrollWheelController.CopySettingsFrom(other.ScrollWheelController);
        });
    }
}
