using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Graphics;

/// <summary>
/// A widget background cut in nine: four corners of Borders' size, four edges stretched along the
/// sides, and the center filling the rest. Flags tells which parts are shown; Bleed moves the
/// outer edge outward past the rect it is given. Its desired size is the borders' size.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetNineSlice : WidgetComponent, IDesiredSizeProvider, IRectProvider {

    public event EventHandler<EventArgs>? DesiredScreenWidthPotentiallyChanged;
    public event EventHandler<EventArgs>? DesiredScreenHeightPotentiallyChanged;

    private IRectProvider p_rectProvider;
    private Borders p_borders;
    private readonly SimpleRectProvider _innerRectProvider;
    private Borders p_bleed;
    private NineSliceFlags p_flags = NineSliceFlags.All;
    private bool _needsRefresh;

    public NineSliceSprite TopLeftSprite { get; } = new();
    public NineSliceSprite TopSprite { get; } = new();
    public NineSliceSprite TopRightSprite { get; } = new();
    public NineSliceSprite LeftSprite { get; } = new();
    public NineSliceSprite CenterSprite { get; } = new();
    public NineSliceSprite RightSprite { get; } = new();
    public NineSliceSprite BottomLeftSprite { get; } = new();
    public NineSliceSprite BottomSprite { get; } = new();
    public NineSliceSprite BottomRightSprite { get; } = new();

    /// <summary>
    /// Gets or sets the rect the nine-slice covers.
    /// </summary>
    public IRectProvider RectProvider {
        get => p_rectProvider;
        set {
            if (value is null) throw new ArgumentNullException(nameof(value));
            p_rectProvider.ScreenRectChanged -= OnOuterRectChanged;
            p_rectProvider = value;
            p_rectProvider.ScreenRectChanged += OnOuterRectChanged;
            RefreshInnerRect();
        }
    }

    /// <summary>
    /// Gets or sets how the filled rect this nine-slice covers grows across its width, for a
    /// nine-slice over a <see cref="FilledRectProvider"/> (a progress bar's fill).
    /// </summary>
    /// <exception cref="InvalidOperationException">The nine-slice does not cover a filled rect.</exception>
    public HorizontalFillMode HorizontalFillMode {
        get => FilledRect.HorizontalFillMode;
        set => FilledRect.HorizontalFillMode = value;
    }

    private FilledRectProvider FilledRect => p_rectProvider as FilledRectProvider
        ?? throw new InvalidOperationException("This nine-slice does not cover a filled rect.");

    /// <summary>
    /// Gets or sets the size of the border parts.
    /// </summary>
    [Serialize(Optional = true)]
    public Borders Borders {
        get => p_borders;
        set {
            if (value != p_borders) {
                p_borders = value;
                RefreshInnerRect();
                DesiredScreenWidthPotentiallyChanged?.Invoke(this, EventArgs.Empty);
                DesiredScreenHeightPotentiallyChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Gets or sets how far the drawn parts reach out past the rect.
    /// </summary>
    [Serialize(Optional = true)]
    public Borders Bleed {
        get => p_bleed;
        set { if (value != p_bleed) { p_bleed = value; SetNeedsRefresh(); } }
    }

    /// <summary>
    /// Gets or sets which of the nine parts are shown.
    /// </summary>
    [Serialize(Optional = true)]
    public NineSliceFlags Flags {
        get => p_flags;
        set { if (value != p_flags) { p_flags = value; SetNeedsRefresh(); } }
    }

    /// <summary>
    /// Gets the screen rect the parts are drawn in: the provider's rect grown by Bleed.
    /// </summary>
    public Rect OuterScreenRect => Bleed.ExtendRect(p_rectProvider.ScreenRect);

    /// <summary>
    /// Gets the screen rect inside the borders.
    /// </summary>
    public Rect InnerScreenRect => Borders.ShrinkRect(p_rectProvider.ScreenRect);

    /// <summary>
    /// Gets the screen rect the nine-slice covers.
    /// </summary>
    public Rect ScreenRect => p_rectProvider.ScreenRect;

    /// <summary>
    /// Gets or sets the space taken off the inner rect before it is given, as a rect provider, to
    /// what is placed inside.
    /// </summary>
    [Serialize(Optional = true)]
    public Borders ProvidedRectPadding {
        get => p_providedRectPadding;
        set { if (value != p_providedRectPadding) { p_providedRectPadding = value; RefreshInnerRect(); } }
    }

    private Borders p_providedRectPadding;

    public float DesiredScreenWidth => Borders.Left + Borders.Right;

    public float DesiredScreenHeight => Borders.Top + Borders.Bottom;

    public WidgetNineSlice(IRectProvider rectProvider) {
        p_rectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
        _innerRectProvider = new SimpleRectProvider(p_providedRectPadding.ShrinkRect(InnerScreenRect), this);
        p_rectProvider.ScreenRectChanged += OnOuterRectChanged;
    }

    private void OnOuterRectChanged(object? sender, RectEventArgs e) {
        RefreshInnerRect();
    }

    private void RefreshInnerRect() {
        _innerRectProvider.ScreenRect = p_providedRectPadding.ShrinkRect(InnerScreenRect);
        SetNeedsRefresh();
    }

    protected override void OnComponentActivated() {
        SetNeedsRefresh();
    }

    /// <summary>
    /// Rebuilds the quads before the next draw, for a sprite setting changed from outside.
    /// </summary>
    internal void InvalidateSprites() {
        SetNeedsRefresh();
    }

    private void SetNeedsRefresh() {
        if (!_needsRefresh) {
            _needsRefresh = true;
            AddOneTimePreGuiDrawCallback(Refresh, true, 600);
        }
    }

    /// <summary>
    /// Rebuilds one quad per shown part. The corners keep the borders' size, the edges stretch
    /// between them and the center fills the inside.
    /// </summary>
    private void Refresh() {
        _needsRefresh = false;
        _renderNode.Clear();

        Rect outer = OuterScreenRect;
        Borders b = Borders + Bleed;
        float x0 = outer.Left, x1 = outer.Left + b.Left, x2 = outer.Right - b.Right, x3 = outer.Right;
        float y0 = outer.Top, y1 = outer.Top + b.Top, y2 = outer.Bottom - b.Bottom, y3 = outer.Bottom;

        AddPart(NineSliceFlags.TopLeft, TopLeftSprite, x0, y0, x1, y1);
        AddPart(NineSliceFlags.Top, TopSprite, x1, y0, x2, y1);
        AddPart(NineSliceFlags.TopRight, TopRightSprite, x2, y0, x3, y1);
        AddPart(NineSliceFlags.Left, LeftSprite, x0, y1, x1, y2);
        AddPart(NineSliceFlags.Center, CenterSprite, x1, y1, x2, y2);
        AddPart(NineSliceFlags.Right, RightSprite, x2, y1, x3, y2);
        AddPart(NineSliceFlags.BottomLeft, BottomLeftSprite, x0, y2, x1, y3);
        AddPart(NineSliceFlags.Bottom, BottomSprite, x1, y2, x2, y3);
        AddPart(NineSliceFlags.BottomRight, BottomRightSprite, x2, y2, x3, y3);
    }

    private void AddPart(NineSliceFlags flag, NineSliceSprite sprite, float left, float top, float right, float bottom) {
        if ((p_flags & flag) == 0 || right <= left || bottom <= top) {
            return;
        }
        Rect rect = Rect.FromEdges(left, top, right, bottom);
        _renderNode.Add(new QuadNode(new Quad(rect, sprite), sprite));
    }

    /// <summary>
    /// As a rect provider the nine-slice gives its inner rect, the space inside the borders.
    /// </summary>
    event EventHandler<RectEventArgs> IRectProvider.ScreenRectChanged {
        add => _innerRectProvider.ScreenRectChanged += value;
        remove => _innerRectProvider.ScreenRectChanged -= value;
    }

    event EventHandler<RectEventArgs> IRectProvider.ScreenRectLocationChanged {
        add => _innerRectProvider.ScreenRectLocationChanged += value;
        remove => _innerRectProvider.ScreenRectLocationChanged -= value;
    }

    event EventHandler<RectEventArgs> IRectProvider.ScreenRectSizeChanged {
        add => _innerRectProvider.ScreenRectSizeChanged += value;
        remove => _innerRectProvider.ScreenRectSizeChanged -= value;
    }

    Rect IRectProvider.ScreenRect => _innerRectProvider.ScreenRect;

    /// <summary>
    /// Gives the eight border parts the sprite's settings.
    /// </summary>
    public void CopyBordersFrom(ISprite sprite) {
        TopLeftSprite.CopyFrom(sprite);
        TopSprite.CopyFrom(sprite);
        TopRightSprite.CopyFrom(sprite);
        LeftSprite.CopyFrom(sprite);
        RightSprite.CopyFrom(sprite);
        BottomLeftSprite.CopyFrom(sprite);
        BottomSprite.CopyFrom(sprite);
        BottomRightSprite.CopyFrom(sprite);
        SetNeedsRefresh();
    }

    public void CopySettingsFrom(WidgetNineSlice other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        TopLeftSprite.CopyFrom(other.TopLeftSprite);
        TopSprite.CopyFrom(other.TopSprite);
        TopRightSprite.CopyFrom(other.TopRightSprite);
        LeftSprite.CopyFrom(other.LeftSprite);
        CenterSprite.CopyFrom(other.CenterSprite);
        RightSprite.CopyFrom(other.RightSprite);
        BottomLeftSprite.CopyFrom(other.BottomLeftSprite);
        BottomSprite.CopyFrom(other.BottomSprite);
        BottomRightSprite.CopyFrom(other.BottomRightSprite);
        Borders = other.Borders;
        Bleed = other.Bleed;
        ProvidedRectPadding = other.ProvidedRectPadding;
        Flags = other.Flags;
        SetNeedsRefresh();
    }
}
