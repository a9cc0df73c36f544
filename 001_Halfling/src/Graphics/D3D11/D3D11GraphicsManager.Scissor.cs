using Halfling.Geometry;

namespace Halfling.Graphics.D3D11;

internal partial class D3D11GraphicsManager
{
    /// <summary>
    /// Limits drawing to the clipper, in pixels of the current render target: null binds the
    /// rasterizer state without scissor test, a rectangle the one with it. The rectangle is cut
    /// to the render size; one lying fully outside becomes empty, so nothing is drawn.
    /// </summary>
    private void SetScissorRect(IntRect? clipper)
    {
        if (clipper is null)
        {
            Context.Rasterizer.State = _scissorDisabledRasterizerState;
            return;
        }

        var clientRect = new IntRect(IntVector2.Zero, CurrentRenderSize);
        var rect = clipper.Value.FindIntersection(clientRect) ?? IntRect.Zero;
        Context.Rasterizer.State = _scissorEnabledRasterizerState;
        Context.Rasterizer.SetScissorRectangle(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }
}
