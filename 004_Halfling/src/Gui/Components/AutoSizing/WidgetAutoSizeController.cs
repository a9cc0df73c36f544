using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.AutoSizing;

/// <summary>
/// Works out the size a widget would like from a desired-size provider (its text, its children...)
/// and, on each axis set to AutoSizeMode.Enable, sizes the widget to it. The point at Anchor
/// (0 to 1 within the widget) stays in place while the widget is resized. An axis that the
/// widget's parent sets itself (a docking or layout container) is left alone.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetAutoSizeController : WidgetComponent, IDesiredSizeProvider {

    /// <summary>
    /// Occurs when DesiredScreenWidth may have changed.
    /// </summary>
    public event EventHandler<EventArgs>? DesiredScreenWidthPotentiallyChanged;

    /// <summary>
    /// Occurs when DesiredScreenHeight may have changed.
    /// </summary>
    public event EventHandler<EventArgs>? DesiredScreenHeightPotentiallyChanged;

    private IDesiredSizeProvider? p_desiredSizeProvider;
    private AutoSizeMode p_autoWidthMode;
    private AutoSizeMode p_autoHeightMode;
    private float p_minWidth;
    private float p_maxWidth = float.MaxValue;
    private float p_minHeight;
    private float p_maxHeight = float.MaxValue;
    private bool _needsApply;

    /// <summary>
    /// Gets or sets where the desired size comes from.
    /// </summary>
    public IDesiredSizeProvider? DesiredSizeProvider {
        get => p_desiredSizeProvider;
        set {
            if (value != p_desiredSizeProvider) {
                if (p_desiredSizeProvider is not null) {
                    p_desiredSizeProvider.DesiredScreenWidthPotentiallyChanged -= OnProvidedWidthChanged;
                    p_desiredSizeProvider.DesiredScreenHeightPotentiallyChanged -= OnProvidedHeightChanged;
                }
                p_desiredSizeProvider = value;
                if (p_desiredSizeProvider is not null) {
                    p_desiredSizeProvider.DesiredScreenWidthPotentiallyChanged += OnProvidedWidthChanged;
                    p_desiredSizeProvider.DesiredScreenHeightPotentiallyChanged += OnProvidedHeightChanged;
                }
                OnProvidedWidthChanged(this, EventArgs.Empty);
                OnProvidedHeightChanged(this, EventArgs.Empty);
            }
        }
    }

    [Serialize(Optional = true)]
    public AutoSizeMode AutoWidthMode {
        get => p_autoWidthMode;
        set {
            if (value != p_autoWidthMode) {
                p_autoWidthMode = value;
                OnProvidedWidthChanged(this, EventArgs.Empty);
            }
        }
    }

    [Serialize(Optional = true)]
    public AutoSizeMode AutoHeightMode {
        get => p_autoHeightMode;
        set {
            if (value != p_autoHeightMode) {
                p_autoHeightMode = value;
                OnProvidedHeightChanged(this, EventArgs.Empty);
            }
        }
    }

    [Serialize(Optional = true)]
    public float MinWidth {
        get => p_minWidth;
        set { if (value != p_minWidth) { p_minWidth = value; OnProvidedWidthChanged(this, EventArgs.Empty); } }
    }

    [Serialize(Optional = true)]
    public float MaxWidth {
        get => p_maxWidth;
        set { if (value != p_maxWidth) { p_maxWidth = value; OnProvidedWidthChanged(this, EventArgs.Empty); } }
    }

    [Serialize(Optional = true)]
    public float MinHeight {
        get => p_minHeight;
        set { if (value != p_minHeight) { p_minHeight = value; OnProvidedHeightChanged(this, EventArgs.Empty); } }
    }

    [Serialize(Optional = true)]
    public float MaxHeight {
        get => p_maxHeight;
        set { if (value != p_maxHeight) { p_maxHeight = value; OnProvidedHeightChanged(this, EventArgs.Empty); } }
    }

    /// <summary>
    /// Gets or sets the point (0 to 1 within the widget) that stays in place while the widget is
    /// resized: (0, 0) grows right and down, (0.5, 0.5) grows evenly around the center.
    /// </summary>
    [Serialize(Optional = true)]
    public Vector2 Anchor { get; set; }

    /// <summary>
    /// Gets or sets a rect whose size the desired size does not pass, or null for no such limit.
    /// </summary>
    public IRectProvider? Bounds { get; set; }

    /// <summary>
    /// Gets or sets whether the parent leaves this widget out when it works out its own desired
    /// size from its children.
    /// </summary>
    [Serialize(Optional = true)]
    public bool IgnoreForParentAutoSize { get; set; }

    /// <summary>
    /// Gets whether the width is auto-sized.
    /// </summary>
    public bool Width => p_autoWidthMode != AutoSizeMode.Disable;

    /// <summary>
    /// Gets whether the height is auto-sized.
    /// </summary>
    public bool Height => p_autoHeightMode != AutoSizeMode.Disable;

    /// <summary>
    /// Gets or sets the space added to the width the contents ask for, before MinWidth and MaxWidth
    /// apply.
    /// </summary>
    [Serialize(Optional = true)]
    public float WidthPadding {
        get => p_widthPadding;
        set { if (value != p_widthPadding) { p_widthPadding = value; OnProvidedWidthChanged(this, EventArgs.Empty); } }
    }

    /// <summary>
    /// Gets or sets the space added to the height the contents ask for, before MinHeight and
    /// MaxHeight apply.
    /// </summary>
    [Serialize(Optional = true)]
    public float HeightPadding {
        get => p_heightPadding;
        set { if (value != p_heightPadding) { p_heightPadding = value; OnProvidedHeightChanged(this, EventArgs.Empty); } }
    }

    private float p_widthPadding;
    private float p_heightPadding;

    /// <summary>
    /// Gets the width the widget would like: the provider's width within MinWidth and MaxWidth, or
    /// the widget's own width when the axis is disabled or there is no provider.
    /// </summary>
    public float DesiredScreenWidth {
        get {
            if (p_autoWidthMode == AutoSizeMode.Disable || p_desiredSizeProvider is null) {
                return Widget?.ScreenRect.Width ?? 0;
            }
            float width = Math.Clamp(p_desiredSizeProvider.DesiredScreenWidth + p_widthPadding, p_minWidth, Math.Max(p_minWidth, p_maxWidth));
            return Bounds is null ? width : Math.Min(width, Bounds.ScreenRect.Width);
        }
    }

    /// <summary>
    /// Gets the height the widget would like: the provider's height within MinHeight and
    /// MaxHeight, or the widget's own height when the axis is disabled or there is no provider.
    /// </summary>
    public float DesiredScreenHeight {
        get {
            if (p_autoHeightMode == AutoSizeMode.Disable || p_desiredSizeProvider is null) {
                return Widget?.ScreenRect.Height ?? 0;
            }
            float height = Math.Clamp(p_desiredSizeProvider.DesiredScreenHeight + p_heightPadding, p_minHeight, Math.Max(p_minHeight, p_maxHeight));
            return Bounds is null ? height : Math.Min(height, Bounds.ScreenRect.Height);
        }
    }

    public WidgetAutoSizeController(IDesiredSizeProvider? desiredSizeProvider) {
        DesiredSizeProvider = desiredSizeProvider;
    }

    /// <summary>
    /// Copies the modes, limits and anchor. The provider is not copied, since it belongs to the
    /// source widget.
    /// </summary>
    public void CopySettingsFrom(WidgetAutoSizeController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        AutoWidthMode = other.AutoWidthMode;
        AutoHeightMode = other.AutoHeightMode;
        MinWidth = other.MinWidth;
        MaxWidth = other.MaxWidth;
        MinHeight = other.MinHeight;
        MaxHeight = other.MaxHeight;
        Anchor = other.Anchor;
        WidthPadding = other.WidthPadding;
        HeightPadding = other.HeightPadding;
        IgnoreForParentAutoSize = other.IgnoreForParentAutoSize;
    }

    /// <summary>
    /// Re-applies the size after the widget's parent or dock mode changed, since the parent may now
    /// set an axis itself, or no longer.
    /// </summary>
    internal void RefreshSuppression() {
        SetNeedsApply();
    }

    protected override void OnComponentAttached(Widget widget) {
        widget.DockModeChanged += OnWidgetDockModeChanged;
        SetNeedsApply();
    }

    protected override void OnComponentDetached(Widget widget) {
        widget.DockModeChanged -= OnWidgetDockModeChanged;
    }

    private void OnWidgetDockModeChanged(object? sender, EventArgs e) {
        SetNeedsApply();
    }

    private void OnProvidedWidthChanged(object? sender, EventArgs e) {
        DesiredScreenWidthPotentiallyChanged?.Invoke(this, EventArgs.Empty);
        if (p_autoWidthMode == AutoSizeMode.Enable) {
            SetNeedsApply();
        }
    }

    private void OnProvidedHeightChanged(object? sender, EventArgs e) {
        DesiredScreenHeightPotentiallyChanged?.Invoke(this, EventArgs.Empty);
        if (p_autoHeightMode == AutoSizeMode.Enable) {
            SetNeedsApply();
        }
    }

    private void SetNeedsApply() {
        if (!_needsApply && (p_autoWidthMode == AutoSizeMode.Enable || p_autoHeightMode == AutoSizeMode.Enable)) {
            _needsApply = true;
            AddOneTimePreGuiInputOrDrawCallback(Apply, true, 100);
        }
    }

    /// <summary>
    /// Sizes the widget on each enabled axis that its parent does not set.
    /// </summary>
    private void Apply() {
        _needsApply = false;

        Widget? widget = Widget;
        if (widget is null || p_desiredSizeProvider is null) {
            return;
        }

        var suppressor = widget.Parent as IChildAutoSizeSuppressor;
        Rect rect = widget.Rect;

        if (p_autoWidthMode == AutoSizeMode.Enable && !(suppressor?.SuppressesChildAutoWidth(widget) ?? false)) {
            // Rect's width adds to the anchor's stretch, so the stretch is taken off.
            float width = DesiredScreenWidth - widget.LocalAnchorRect.Width;
            rect.X += (rect.Width - width) * Anchor.X;
            rect.Width = width;
        }

        if (p_autoHeightMode == AutoSizeMode.Enable && !(suppressor?.SuppressesChildAutoHeight(widget) ?? false)) {
            float height = DesiredScreenHeight - widget.LocalAnchorRect.Height;
            rect.Y += (rect.Height - height) * Anchor.Y;
            rect.Height = height;
        }

        widget.Rect = rect;
    }
}
