using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Graphics;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Text;

/// <summary>
/// Draws the caret of a WidgetTextSelection as a thin bar in CaretColor, where the text renderer
/// places the gap before the character at the caret index (after the last character at the end).
/// With no text the bar stands where the renderer's alignment would start the text, as tall as
/// its font size. Nothing is drawn while the renderer is inactive or reads XML formatting.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetTextCaretRenderer : WidgetComponent {

    private const float CARET_WIDTH = 2f;

    private readonly WidgetTextRenderer _textRenderer;
    private readonly WidgetTextSelection _selection;
    private Color p_caretColor = Color.White;
    private bool _needsRefresh;
    private bool _listening;

    [Serialize(Optional = true)]
    public Color CaretColor {
        get => p_caretColor;
        set {
            p_caretColor = value;
            SetNeedsRefresh();
        }
    }

    public WidgetTextCaretRenderer(WidgetTextRenderer textRenderer, WidgetTextSelection selection) {
        _textRenderer = textRenderer ?? throw new ArgumentNullException(nameof(textRenderer));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
    }

    public void CopySettingsFrom(WidgetTextCaretRenderer other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        CaretColor = other.CaretColor;
    }

    protected override void OnComponentActivated() {
        if (!_listening) {
            _listening = true;
            _selection.SelectionChanged += OnChanged;
            _textRenderer.TextGeometryChanged += OnChanged;
        }
        SetNeedsRefresh();
    }

    protected override void OnComponentDeactivated() {
        StopListening();
        _renderNode.Clear();
    }

    protected override void OnComponentDetached(Widget widget) {
        StopListening();
    }

    private void StopListening() {
        if (_listening) {
            _listening = false;
            _selection.SelectionChanged -= OnChanged;
            _textRenderer.TextGeometryChanged -= OnChanged;
        }
    }

    private void OnChanged(object? sender, EventArgs e) {
        SetNeedsRefresh();
    }

    private void SetNeedsRefresh() {
        if (!_needsRefresh) {
            _needsRefresh = true;
            // After the text renderer's own refresh (600), so its character rects are current.
            AddOneTimePreGuiDrawCallback(Refresh, true, 610);
        }
    }

    private void Refresh() {
        _needsRefresh = false;
        _renderNode.Clear();
        if (!_textRenderer.IsActive || _textRenderer.XmlFormatting) {
            return;
        }

        Rect? caretRect = GetCaretRect();
        if (caretRect is Rect rect) {
            var bar = new Rect(rect.X - CARET_WIDTH / 2, rect.Y, CARET_WIDTH, rect.Height);
            var sprite = new Sprite(null, p_caretColor, bar.Size, Quad.DefaultUVRect);
            _renderNode.Add(new QuadNode(new Quad(bar, sprite), sprite));
        }
    }

    private Rect? GetCaretRect() {
        int index = _selection.CaretIndex;
        int count = _textRenderer.Text.Length;
        if (count > 0) {
            try {
                return index < count
                    ? _textRenderer.GetCaretRect(new CaretLocation(index, CaretLocation.CharSide.Left))
                    : _textRenderer.GetCaretRect(new CaretLocation(count - 1, CaretLocation.CharSide.Right));
            }
            catch (ArgumentOutOfRangeException) {
                // The renderer laid out fewer characters than the text has (it cannot place some);
                // the caret goes after the last one it placed.
                Rect bounds = _textRenderer.Bounds;
                return new Rect(bounds.Right, bounds.Top, 0, bounds.Height);
            }
        }

        Rect area = _textRenderer.Padding.ShrinkRect(_textRenderer.RectProvider.ScreenRect);
        float height = _textRenderer.FontSize;
        float x = _textRenderer.HAlignment switch {
            HAlignment.Center => area.Center.X,
            HAlignment.Right => area.Right,
            _ => area.Left,
        };
        float y = _textRenderer.VAlignment switch {
            VAlignment.Center => area.Center.Y - height / 2,
            VAlignment.Bottom => area.Bottom - height,
            _ => area.Top,
        };
        return new Rect(x, y, 0, height);
    }
}
