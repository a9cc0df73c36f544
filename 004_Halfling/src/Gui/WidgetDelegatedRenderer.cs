using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Rects;
using System;

namespace Halfling.Gui;

/// <summary>
/// A component that draws through a callback each frame, over the rect of a rect provider or of a
/// widget, at its place among the widget's components.
/// </summary>
public class WidgetDelegatedRenderer : WidgetComponent {

    private readonly RenderCallback _callback;
    private readonly Func<Rect> _getRect;

    public WidgetDelegatedRenderer(RenderCallback callback, IRectProvider rectProvider) {
        if (rectProvider is null) throw new ArgumentNullException(nameof(rectProvider));
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        // The rect is read at draw time, so the provider's later changes are followed.
        _getRect = () => rectProvider.ScreenRect;
        // Drawing happens at this component's place among the widget's render nodes.
        _renderNode.Add(new DelegatedRenderNode(Draw));
    }

    public WidgetDelegatedRenderer(RenderCallback callback, Widget widget) {
        if (widget is null) throw new ArgumentNullException(nameof(widget));
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        _getRect = () => widget.ScreenRect;
        _renderNode.Add(new DelegatedRenderNode(Draw));
    }

    private void Draw(GraphicsManager gfx, Color colorScale) {
        Rect uiRect = _getRect();
        // Without a widget or root, UI units are drawn as pixels.
        float scale = Widget?.Root?.UIScale ?? 1f;
        // Edges round outward so the pixel rect covers the whole UI rect: left 10.4 and right 20.2
        // at scale 2 give pixels 20 to 41.
        IntRect pixelRect = IntRect.FromEdges((int)MathF.Floor(uiRect.Left * scale), (int)MathF.Floor(uiRect.Top * scale),
            (int)MathF.Ceiling(uiRect.Right * scale), (int)MathF.Ceiling(uiRect.Bottom * scale));
        _callback(gfx, pixelRect, uiRect, colorScale);
    }
}
