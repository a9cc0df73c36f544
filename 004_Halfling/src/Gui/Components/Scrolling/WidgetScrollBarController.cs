using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Scrolling;

/// <summary>
/// Scrolls a children component with two scroll bars: each bar's range is how far the children's
/// contents reach past the clip rect on its axis, its page is the clip rect's size, and its value
/// is the children's scroll offset. ShowHorizontal and ShowVertical decide when each bar shows.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetScrollBarController : WidgetComponent {

    private readonly IScrollable _scrollable;
    private ScrollBarShowMode p_showHorizontal = ScrollBarShowMode.WhenNeeded;
    private ScrollBarShowMode p_showVertical = ScrollBarShowMode.WhenNeeded;
    private bool _needsRefresh;

    public ScrollBar HorizontalScrollBar { get; }

    public ScrollBar VerticalScrollBar { get; }

    [Serialize(Optional = true)]
    public ScrollBarShowMode ShowHorizontal {
        get => p_showHorizontal;
        set { p_showHorizontal = value; SetNeedsRefresh(); }
    }

    [Serialize(Optional = true)]
    public ScrollBarShowMode ShowVertical {
        get => p_showVertical;
        set { p_showVertical = value; SetNeedsRefresh(); }
    }

    public WidgetScrollBarController(IScrollable scrollable, ScrollBar horizontalScrollBar, ScrollBar verticalScrollBar) {
        _scrollable = scrollable ?? throw new ArgumentNullException(nameof(scrollable));
        HorizontalScrollBar = horizontalScrollBar ?? throw new ArgumentNullException(nameof(horizontalScrollBar));
        VerticalScrollBar = verticalScrollBar ?? throw new ArgumentNullException(nameof(verticalScrollBar));

        _scrollable.ContentsBoundsPotentiallyChanged += (_, _) => SetNeedsRefresh();
        _scrollable.ClientScreenRectSizeChanged += (_, _) => SetNeedsRefresh();
        HorizontalScrollBar.ValueChanged += (_, e) => _scrollable.ScrollOffset = new Vector2(e.NewValue, _scrollable.ScrollOffset.Y);
        VerticalScrollBar.ValueChanged += (_, e) => _scrollable.ScrollOffset = new Vector2(_scrollable.ScrollOffset.X, e.NewValue);
    }

    public void CopySettingsFrom(WidgetScrollBarController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        ShowHorizontal = other.ShowHorizontal;
        ShowVertical = other.ShowVertical;
    }

    /// <summary>
    /// Scrolls so the screen rect is centered in the clip rect, as far as the ranges allow.
    /// </summary>
    public void CenterOn(Rect screenRect) {
        Rect clip = _scrollable.ClipScreenRect;
        HorizontalScrollBar.Value += screenRect.Center.X - clip.Center.X;
        VerticalScrollBar.Value += screenRect.Center.Y - clip.Center.Y;
    }

    protected override void OnComponentActivated() {
        SetNeedsRefresh();
    }

    private void SetNeedsRefresh() {
        if (!_needsRefresh) {
            _needsRefresh = true;
            AddOneTimePreGuiInputOrDrawCallback(Refresh, true, 300);
        }
    }

    private void Refresh() {
        _needsRefresh = false;

        Rect clip = _scrollable.ClipScreenRect;
        Rect contents = _scrollable.ContentsBounds;
        Vector2 offset = _scrollable.ScrollOffset;

        // The contents' extent from the unscrolled client origin.
        float width = contents.Right - (clip.Left - offset.X);
        float height = contents.Bottom - (clip.Top - offset.Y);

        Apply(HorizontalScrollBar, p_showHorizontal, Math.Max(0, width - clip.Width), clip.Width);
        Apply(VerticalScrollBar, p_showVertical, Math.Max(0, height - clip.Height), clip.Height);
    }

    private static void Apply(ScrollBar bar, ScrollBarShowMode mode, float range, float page) {
        bar.MinValue = 0;
        bar.MaxValue = range;
        bar.PageSize = page;
        bar.SelfActive = mode switch {
            ScrollBarShowMode.Always => true,
            ScrollBarShowMode.WhenNeeded => range > 0,
            _ => false,
        };
    }
}
