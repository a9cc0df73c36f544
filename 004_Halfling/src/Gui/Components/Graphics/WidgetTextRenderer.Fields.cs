using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Values;
using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Graphics
{
    public partial class WidgetTextRenderer
    {
        private IRectProvider p_rectProvider = null!;
        private IValueProvider<Vector2>? p_offsetProvider;
        private ITextProvider p_textProvider = null!;
        private Shader? p_shader;
        private ShaderConstantCollection? p_shaderConstants;
        private int p_fontSize;
        private Borders p_padding;
        private bool p_clip;

        private bool _needsRefresh;
        private Rect _bounds;
        private Rect _contentsBounds;
        private Vector2 _desiredSize;

        private event EventHandler<EventArgs>? e_desiredScreenWidthPotentiallyChanged;
        private event EventHandler<EventArgs>? e_desiredScreenHeightPotentiallyChanged;
        private event EventHandler<EventArgs>? e_contentsBoundsPotentiallyChanged;

        /// <summary>
        /// The rect the text is laid out in: the provider's rect shrunk by Padding and moved by the
        /// offset.
        /// </summary>
        private Rect GetLayoutRect()
        {
            Rect rect = Padding.ShrinkRect(RectProvider.ScreenRect);
            if (p_offsetProvider != null)
            {
                Vector2 offset = p_offsetProvider.Value;
                rect.X += offset.X;
                rect.Y += offset.Y;
            }
            return rect;
        }

        private static IntRect ToIntRect(Rect rect)
        {
            return new IntRect((int)MathF.Round(rect.X), (int)MathF.Round(rect.Y),
                (int)MathF.Round(Math.Max(0, rect.Width)), (int)MathF.Round(Math.Max(0, rect.Height)));
        }

        /// <summary>
        /// The layout area moved or resized: the text is laid out again, and since wrapping may
        /// change, so may the desired size.
        /// </summary>
        private void OnScreenRectOrOffsetOrUIScaleChanged(object? sender, EventArgs e)
        {
            _textBuilder.Rect = ToIntRect(GetLayoutRect());
            if (p_clip)
                _renderNode.Clipper = RectProvider.ScreenRect;
            SetNeedsRefresh();
            InvalidateDesiredSizesAndContentsBounds();
        }

        /// <summary>
        /// Rebuilds the glyph quads, the character rects and the bounds when something changed
        /// since the last build.
        /// </summary>
        private void OnRefresh()
        {
            if (!_needsRefresh)
                return;
            _needsRefresh = false;

            _renderNode.Clear();
            _charRects.Clear();

            var drawCalls = new List<DrawCall>();
            Rect? bounds = null;
            foreach (TextBuilder.TextGeometry geometry in _textBuilder.BuildTextGeometry())
            {
                // Only the first pass gives character positions; later passes (effects) add quads.
                if (geometry.Pass == 0)
                {
                    Rect charRect = geometry.Position;
                    _charRects.Add(charRect);
                    bounds = bounds is null ? charRect : Rect.BoundRects(bounds.Value, charRect);
                }
                if (geometry.Quad.HasValue)
                    AddQuadWithMaterial(geometry.Quad.Value, geometry.Material, drawCalls, _renderNode);
            }

            Rect oldBounds = _bounds;
            _bounds = bounds ?? new Rect(GetLayoutRect().Location, Vector2.Zero);

            TextGeometryChanged?.Invoke(this, EventArgs.Empty);
            if (_bounds != oldBounds)
                BoundsChanged?.Invoke(this, new RectEventArgs(_bounds, oldBounds));
        }

        /// <summary>
        /// The desired size is the size of the laid-out text plus Padding. Wrapping text is measured
        /// at the current width; other text is measured without a width limit. It is measured from
        /// the top left, so a centered or right-aligned text's offset in that room does not count.
        /// </summary>
        private void RefreshDesiredSizes()
        {
            if (!_needsRefreshDesiredSize)
                return;
            _needsRefreshDesiredSize = false;

            IntRect layoutRect = _textBuilder.Rect;
            (HAlignment hAlignment, VAlignment vAlignment) = (_textBuilder.HAlignment, _textBuilder.VAlignment);
            int width = OversizeMode == OversizeMode.Wrap && layoutRect.Width > 0 ? layoutRect.Width : int.MaxValue / 4;
            _textBuilder.Rect = new IntRect(0, 0, width, int.MaxValue / 4);
            (_textBuilder.HAlignment, _textBuilder.VAlignment) = (HAlignment.Left, VAlignment.Top);

            Rect? bounds = null;
            foreach (TextBuilder.TextGeometry geometry in _textBuilder.BuildTextGeometry())
            {
                if (geometry.Pass == 0)
                {
                    Rect charRect = geometry.Position;
                    bounds = bounds is null ? charRect : Rect.BoundRects(bounds.Value, charRect);
                }
            }
            _textBuilder.Rect = layoutRect;
            (_textBuilder.HAlignment, _textBuilder.VAlignment) = (hAlignment, vAlignment);

            Vector2 size = bounds is null ? Vector2.Zero : new Vector2(bounds.Value.Right, bounds.Value.Bottom);
            _desiredSize = new Vector2(size.X + Padding.Left + Padding.Right, size.Y + Padding.Top + Padding.Bottom);
        }

        private void RefreshContentsBounds()
        {
            if (!_needsRefreshContentsBounds)
                return;
            _needsRefreshContentsBounds = false;

            if (IsActive)
            {
                OnRefresh();
                _contentsBounds = _bounds;
            }
            else
            {
                _contentsBounds = RectProvider.ScreenRect;
            }
        }
    }
}
