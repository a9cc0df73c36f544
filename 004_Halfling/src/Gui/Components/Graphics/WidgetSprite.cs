using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Graphics;

/// <summary>
/// Draws a sprite in a rect, sized by ScaleMode. Its desired size is DesiredSize when set, else the
/// sprite's own size.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetSprite : WidgetComponent, ISprite, IWidgetSprite, IDesiredSizeProvider {

    public event EventHandler<EventArgs>? DesiredScreenWidthPotentiallyChanged;
    public event EventHandler<EventArgs>? DesiredScreenHeightPotentiallyChanged;

    private readonly Sprite _sprite = new Sprite();
    private IRectProvider p_rectProvider;
    private SpriteScaleMode p_scaleMode;
    private Vector2? p_desiredSize;
    private bool _needsRefresh;

    /// <summary>
    /// Gets or sets the rect the sprite is drawn in.
    /// </summary>
    public IRectProvider RectProvider {
        get => p_rectProvider;
        set {
            if (value is null) throw new ArgumentNullException(nameof(value));
            p_rectProvider.ScreenRectChanged -= OnRectChanged;
            p_rectProvider = value;
            p_rectProvider.ScreenRectChanged += OnRectChanged;
            SetNeedsRefresh();
        }
    }

    [Serialize(Optional = true)]
    public Texture? Texture {
        get => _sprite.Texture;
        set { _sprite.Texture = value; SetNeedsRefresh(); }
    }

    [Serialize(Optional = true)]
    public Shader? Shader {
        get => _sprite.Shader;
        set { _sprite.Shader = value; SetNeedsRefresh(); }
    }

    public ShaderConstantCollection? ShaderConstants {
        get => _sprite.ShaderConstants;
        set { _sprite.ShaderConstants = value; SetNeedsRefresh(); }
    }

    [Serialize(Optional = true)]
    public Color VertexColor {
        get => _sprite.VertexColor;
        set { _sprite.VertexColor = value; SetNeedsRefresh(); }
    }

    [Serialize(Optional = true)]
    public Rect UVRect {
        get => _sprite.UVRect;
        set { _sprite.UVRect = value; SetNeedsRefresh(); }
    }

    /// <summary>
    /// Gets or sets the sprite's own size, which ScaleMode works from.
    /// </summary>
    [Serialize(Optional = true)]
    public Vector2 Size {
        get => _sprite.Size;
        set {
            _sprite.Size = value;
            SetNeedsRefresh();
            RaiseDesiredSizeChanged();
        }
    }

    [Serialize(Optional = true)]
    public SpriteScaleMode ScaleMode {
        get => p_scaleMode;
        set { p_scaleMode = value; SetNeedsRefresh(); }
    }

    /// <summary>
    /// Gets or sets the size reported as desired in place of the sprite's size, or null.
    /// </summary>
    [Serialize(Optional = true)]
    public Vector2? DesiredSize {
        get => p_desiredSize;
        set { p_desiredSize = value; RaiseDesiredSizeChanged(); }
    }

    /// <summary>
    /// Gets or sets whether the part of a scaled sprite that falls outside its rect is cut off.
    /// </summary>
    [Serialize(Optional = true)]
    public bool Clip {
        get => p_clip;
        set { p_clip = value; SetNeedsRefresh(); }
    }

    private bool p_clip;

    /// <summary>
    /// Same as <see cref="Clip"/>.
    /// </summary>
    public bool Clipped {
        get => Clip;
        set => Clip = value;
    }

    /// <summary>
    /// Gets the screen rect the sprite is drawn in after scaling.
    /// </summary>
    public Rect RenderedRect => GetRenderedRect(p_rectProvider.ScreenRect);

    public float DesiredScreenWidth => (p_desiredSize ?? _sprite.Size).X;

    public float DesiredScreenHeight => (p_desiredSize ?? _sprite.Size).Y;

    Color IMaterial.Color => _sprite.Color;

    TargetBlendMode IMaterial.TargetBlendMode => _sprite.TargetBlendMode;

    public WidgetSprite(IRectProvider rectProvider) {
        p_rectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
        p_rectProvider.ScreenRectChanged += OnRectChanged;
    }

    /// <summary>
    /// Takes the material and sprite values of another sprite; null leaves a blank sprite.
    /// </summary>
    public void CopySpriteFrom(ISprite? sprite) {
        _sprite.SetTo(sprite);
        _sprite.UVRect = sprite?.UVRect ?? Quad.DefaultUVRect;
        _sprite.VertexColor = sprite?.VertexColor ?? Color.White;
        _sprite.Size = sprite?.Size ?? Vector2.Zero;
        SetNeedsRefresh();
        RaiseDesiredSizeChanged();
    }

    /// <summary>
    /// Shows the whole texture at its size.
    /// </summary>
    public void CopySpriteFrom(Texture? texture) {
        _sprite.CopySpriteFrom(texture);
        SetNeedsRefresh();
        RaiseDesiredSizeChanged();
    }

    public void CopySettingsFrom(WidgetSprite other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        CopySpriteFrom(other);
        ScaleMode = other.ScaleMode;
        DesiredSize = other.DesiredSize;
        Clip = other.Clip;
    }

    /// <summary>
    /// The rect the sprite covers inside the given rect under ScaleMode.
    /// </summary>
    public Rect GetRenderedRect(Rect rect) {
        Vector2 size = _sprite.Size;
        if (p_scaleMode == SpriteScaleMode.Stretch || size.X <= 0 || size.Y <= 0) {
            return rect;
        }

        float scale = p_scaleMode switch {
            SpriteScaleMode.Fit => MathF.Min(rect.Width / size.X, rect.Height / size.Y),
            SpriteScaleMode.IntegerScale => MathF.Max(1, MathF.Floor(MathF.Min(rect.Width / size.X, rect.Height / size.Y))),
            SpriteScaleMode.None => 1,
            _ => throw new NotSupportedException($"Unknown SpriteScaleMode '{p_scaleMode}'."),
        };

        Vector2 scaled = new Vector2(size.X * scale, size.Y * scale);
        return new Rect(rect.X + (rect.Width - scaled.X) / 2, rect.Y + (rect.Height - scaled.Y) / 2, scaled.X, scaled.Y);
    }

    protected override void OnComponentActivated() {
        SetNeedsRefresh();
    }

    private void OnRectChanged(object? sender, RectEventArgs e) {
        SetNeedsRefresh();
    }

    private void RaiseDesiredSizeChanged() {
        DesiredScreenWidthPotentiallyChanged?.Invoke(this, EventArgs.Empty);
        DesiredScreenHeightPotentiallyChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetNeedsRefresh() {
        if (!_needsRefresh) {
            _needsRefresh = true;
            AddOneTimePreGuiDrawCallback(Refresh, true, 600);
        }
    }

    private void Refresh() {
        _needsRefresh = false;
        _renderNode.Clear();
        Rect rect = RenderedRect;
        if (rect.Width <= 0 || rect.Height <= 0) {
            return;
        }
        if (!p_clip) {
            _renderNode.Add(new QuadNode(new Quad(rect, _sprite), _sprite));
            return;
        }

        // The rect is cut to the provider's rect, and the UV rect by the same fractions.
        Rect bounds = p_rectProvider.ScreenRect;
        float left = MathF.Max(rect.Left, bounds.Left);
        float top = MathF.Max(rect.Top, bounds.Top);
        float right = MathF.Min(rect.Right, bounds.Right);
        float bottom = MathF.Min(rect.Bottom, bounds.Bottom);
        if (right <= left || bottom <= top) {
            return;
        }
        Rect uv = _sprite.UVRect;
        Rect clippedUV = new Rect(
            uv.X + uv.Width * (left - rect.Left) / rect.Width,
            uv.Y + uv.Height * (top - rect.Top) / rect.Height,
            uv.Width * (right - left) / rect.Width,
            uv.Height * (bottom - top) / rect.Height);
        _renderNode.Add(new QuadNode(new Quad(new Rect(left, top, right - left, bottom - top), _sprite.VertexColor, clippedUV), _sprite));
    }
}
