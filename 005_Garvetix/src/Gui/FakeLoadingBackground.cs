/*
 * Freezes the image that was on screen when the state is created: the constructor copies the back
 * buffer into a full-viewport render target, and Draw stretches that copy over the whole view
 * instead of drawing what lies beneath. After the delayed pop, the texture is disposed and
 * cleared, and Draw falls back to drawing the parent.
 */
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Hierarchy;
using System;

namespace Garvetix.Gui
{
    internal class FakeLoadingBackground : AppStateEx
    {
        private Texture _background;

        public FakeLoadingBackground()
            : base(0.016666f)
        {
            using var _ = Halfling.App.Graphics.BeginDraw();

            var rt = Halfling.App.Graphics.CreateFullViewportRenderTarget();
            Halfling.App.Graphics.CopyBackBufferTo(rt, true, false);
            _background = rt;
        }

        protected override void Draw(Action drawParent)
        {
            if (_background != null)
            {
                // The 1-by-1 orthographic projection makes the quad from (0,0) to (1,1) span the
                // full viewport.
                using (var _ = Halfling.App.Graphics.PushTransform(Matrix.ProjectionOrthographic(1f, 1f, 1f)))
                {
                    Halfling.App.Graphics.SetToMaterial(_background);
                    Halfling.App.Graphics.Draw(new Quad(new(0f, 0f, 1f, 1f)));
                }
            }
            else
            {
                drawParent();
            }
        }

        protected override void PoppedDelayed()
        {
            _background?.Dispose();
            _background = null;
        }
    }
}
