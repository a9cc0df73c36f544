/*
 * A button that draws its ship's ghost image scaled to fit the button, beneath its label text,
 * with that text kept at the bottom edge in all four states. The colour comes from a delegate
 * called at each render, multiplied by the render colour scale and, unless turned off, by the
 * rules' logo colour factor.
 */
using System;
using Halfling;
using Halfling.Gui;
using Halfling.Geometry;
using Halfling.Graphics;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui.Components;

namespace Garvetix.Game.Gui
{
    partial class ShipIconButton : Button
    {
        public GameGuiRules Rules => GameApp.Rules.Game.GameGui;

        public GameRoot Game { get; }
        public Ship? Ship { get; set; }
        public Borders InflateLogo { get; set; }
        public bool ShowRedprints { get; set; }

        /// <summary>
        /// Called on every render, so the tint can change without rebuilding the button.
        /// </summary>
        private readonly Func<Color> _getColorFactor;
        private readonly bool _useShipLogoColorFactor;

        public ShipIconButton(GameRoot game, Ship? ship, Func<Color> getColorFactor, bool useShipLogoColorFactor = true)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            if (getColorFactor == null) throw new ArgumentNullException(nameof(getColorFactor));
            Game = game;
            Ship = ship;
            _getColorFactor = getColorFactor;
            _useShipLogoColorFactor = useShipLogoColorFactor;

            StateNormalTextRenderer.VAlignment = VAlignment.Bottom;
            StateHighlightedTextRenderer.VAlignment = VAlignment.Bottom;
            StatePressedTextRenderer.VAlignment = VAlignment.Bottom;
            StateDisabledTextRenderer.VAlignment = VAlignment.Bottom;
            // Inserting just before the normal-state text renderer makes the ship draw first, so
            // the text appears on top of it.
            Components.Insert(Components.IndexOf(StateNormalTextRenderer),
                new WidgetDelegatedRenderer(OnRender, StateNormalNineSlice));
        }

        /// <summary>
        /// Draws the ship's ghost fitted on its tighter axis into the button's rect grown by
        /// InflateLogo, in the colour factor given (times the logo colour factor unless that was
        /// turned off). Nothing is drawn without a ship or parts.
        /// </summary>
        private void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
        {
            if (Ship?.Parts.BoundingRect is not { } partBounds)
                return;
            Rect bounds = partBounds;
            Rect rect = InflateLogo.ExtendRect(uiScreenRect);
            // Taking the smaller ratio fits the whole ship; for example, a 100×50 rect and 20×20
            // bounds give min(5, 2.5) = 2.5, which is then divided by the ship's UniformScale.
            float scale = Mathx.Min(rect.Width / bounds.Width, rect.Height / bounds.Height) / Ship.UniformScale;
            Color color = _getColorFactor() * colorScale;
            if (_useShipLogoColorFactor)
                color *= Rules.ShipLogoColorFactor;
            // Passing the bounds' center as the origin places the middle of the ship's parts at
            // the rect's center.
            Ship.Renderer.DrawShipGhost(rect.Center, Direction.Zero, color, scale, bounds.Center);
        }
    }

}
