/*
 * Draws a spinning busy indicator: the widget takes its size from the menu rules' spinner sprite,
 * and a delegated renderer component calls OnRender each time the widget is drawn.
 */
using System.Numerics;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Gui
{
    partial class Spinner : Widget
    {
        public Spinner()
        {
            Size = GameApp.Rules.Menus.Spinner.Size;

            this.Components.Add(new WidgetDelegatedRenderer(OnRender, this));
        }

        /// <summary>
        /// Draws the menu rules' spinner sprite centred on the widget, turned by their
        /// SpinnerSpeed for every second of the clock.
        /// </summary>
        void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
        {
            var sprite = GameApp.Rules.Menus.Spinner;
            var center = uiScreenRect.Center;
            // The angle grows linearly with clock time, so the rate is set by SpinnerSpeed alone
            // and no per-frame state needs storing.
            float angle = (float)GameApp.Rules.Menus.SpinnerSpeed * (float)App.Clock.Time;
            // Translating to the centre, rotating, then translating back makes the turn happen
            // about the widget centre rather than the screen origin.
            using (gfx.PushTransformMultiply(Halfling.Graphics.Matrix.Translation(center) * Halfling.Graphics.Matrix.RotationZ(angle) * Halfling.Graphics.Matrix.Translation(-center)))
            {
                gfx.SetToMaterial(sprite);
                gfx.Draw(new Quad(Rect.CenteredOn(center, sprite.Size), sprite.VertexColor * colorScale, sprite.UVRect));
            }
        }
    }
}
