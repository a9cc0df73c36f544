using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Droppers;

/// <summary>
/// Places its widget next to a source rect: the widget's TargetCorner goes to the source's
/// SourceCorner. A widget that would leave its root's UI space is moved back inside, and with
/// RestrictAutoSizeBounds its auto-size is kept within the space the root leaves it, up to
/// PreferredHorizontalSpace and PreferredVerticalSpace.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetRelativeRectController : WidgetComponent {

    private Func<Rect> _getSourceRect;
    private IRectProvider? p_sourceRectProvider;
    private bool _needsRefresh;

    [Serialize(Optional = true)]
    public Corner SourceCorner { get; set; } = Corner.BottomLeft;

    [Serialize(Optional = true)]
    public Corner TargetCorner { get; set; } = Corner.TopLeft;

    [Serialize(Optional = true)]
    public bool RestrictAutoSizeBounds { get; set; }

    [Serialize(Optional = true)]
    public float PreferredHorizontalSpace { get; set; } = float.MaxValue;

    [Serialize(Optional = true)]
    public float PreferredVerticalSpace { get; set; } = float.MaxValue;

    /// <summary>
    /// Gets or sets whether the widget takes the source's width.
    /// </summary>
    [Serialize(Optional = true)]
    public bool MatchWidth { get; set; }

    /// <summary>
    /// Gets or sets whether the widget takes the source's height.
    /// </summary>
    [Serialize(Optional = true)]
    public bool MatchHeight { get; set; }

    /// <summary>
    /// Gets or sets an offset added to the placed location.
    /// </summary>
    [Serialize(Optional = true)]
    public Vector2 PositionOffset { get; set; }

    /// <summary>
    /// Gets or sets the rect the widget is placed next to; null while placed next to the source
    /// widget given at construction.
    /// </summary>
    public IRectProvider? SourceRectProvider {
        get => p_sourceRectProvider;
        set {
            if (value is null) throw new ArgumentNullException(nameof(value));
            if (p_sourceRectProvider is not null) {
                p_sourceRectProvider.ScreenRectChanged -= OnSourceRectChanged;
            }
            p_sourceRectProvider = value;
            _getSourceRect = () => value.ScreenRect;
            value.ScreenRectChanged += OnSourceRectChanged;
            if (Widget is not null) {
                SetNeedsRefresh();
            }
        }
    }

    public WidgetRelativeRectController(IRectProvider sourceRectProvider) {
        if (sourceRectProvider is null) throw new ArgumentNullException(nameof(sourceRectProvider));
        p_sourceRectProvider = sourceRectProvider;
        _getSourceRect = () => sourceRectProvider.ScreenRect;
        sourceRectProvider.ScreenRectChanged += OnSourceRectChanged;
    }

    /// <summary>
    /// Places the widget next to <paramref name="sourceWidget"/>'s screen rect.
    /// </summary>
    public WidgetRelativeRectController(Widget sourceWidget) {
        if (sourceWidget is null) throw new ArgumentNullException(nameof(sourceWidget));
        _getSourceRect = () => sourceWidget.ScreenRect;
        sourceWidget.ScreenRectChanged += (_, _) => SetNeedsRefresh();
    }

    public void CopySettingsFrom(WidgetRelativeRectController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        SourceCorner = other.SourceCorner;
        TargetCorner = other.TargetCorner;
        RestrictAutoSizeBounds = other.RestrictAutoSizeBounds;
        PreferredHorizontalSpace = other.PreferredHorizontalSpace;
        PreferredVerticalSpace = other.PreferredVerticalSpace;
        MatchWidth = other.MatchWidth;
        MatchHeight = other.MatchHeight;
        PositionOffset = other.PositionOffset;
    }

    protected override void OnComponentAttached(Widget widget) {
        widget.ScreenRectSizeChanged += OnWidgetSizeChanged;
        SetNeedsRefresh();
    }

    protected override void OnComponentDetached(Widget widget) {
        widget.ScreenRectSizeChanged -= OnWidgetSizeChanged;
    }

    protected override void OnComponentActivated() {
        SetNeedsRefresh();
    }

    private void OnSourceRectChanged(object? sender, RectEventArgs e) {
        SetNeedsRefresh();
    }

    private void OnWidgetSizeChanged(object? sender, RectEventArgs e) {
        SetNeedsRefresh();
    }

    private void SetNeedsRefresh() {
        if (!_needsRefresh) {
            _needsRefresh = true;
            AddOneTimePreGuiInputOrDrawCallback(Refresh, true, 250);
        }
    }

    private static Vector2 GetCorner(Rect rect, Corner corner) {
        return corner switch {
            Corner.TopLeft => new Vector2(rect.Left, rect.Top),
            Corner.TopRight => new Vector2(rect.Right, rect.Top),
            Corner.BottomLeft => new Vector2(rect.Left, rect.Bottom),
            Corner.BottomRight => new Vector2(rect.Right, rect.Bottom),
            _ => throw new NotSupportedException($"Unknown Corner '{corner}'."),
        };
    }

    private void Refresh() {
        _needsRefresh = false;
        Widget? widget = Widget;
        if (widget is null || widget.Parent is null) {
            return;
        }

        Rect? space = widget.Root?.RectProvider.ScreenRect;
        if (RestrictAutoSizeBounds && space is not null) {
            widget.AutoSize.MaxWidth = Math.Min(PreferredHorizontalSpace, space.Value.Width);
            widget.AutoSize.MaxHeight = Math.Min(PreferredVerticalSpace, space.Value.Height);
        }

        Rect source = _getSourceRect();
        Rect rect = widget.ScreenRect;
        if (MatchWidth) rect.Width = source.Width;
        if (MatchHeight) rect.Height = source.Height;
        Vector2 target = GetCorner(source, SourceCorner) + PositionOffset;
        Vector2 offset = GetCorner(new Rect(Vector2.Zero, rect.Size), TargetCorner);
        rect.X = target.X - offset.X;
        rect.Y = target.Y - offset.Y;

        if (space is not null) {
            Rect s = space.Value;
            if (rect.Right > s.Right) rect.X = s.Right - rect.Width;
            if (rect.Left < s.Left) rect.X = s.Left;
            if (rect.Bottom > s.Bottom) rect.Y = s.Bottom - rect.Height;
            if (rect.Top < s.Top) rect.Y = s.Top;
        }

        if (rect != widget.ScreenRect) {
            widget.ScreenRect = rect;
        }
    }
}
