using System;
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
        /// <summary>
        /// Read on every access, so it reflects the current game rules.
        /// </summary>
        public GameGuiRules Rules => GameApp.Rules.Game.GameGui;

        public GameRoot Game { get; }
        public Ship? Ship { get; set; }
        public Borders InflateLogo { get; set; }
        public bool ShowRedprints { get; set; }

        private readonly Func<Color> _getColorFactor;
        private readonly bool _useShipLogoColorFactor;

        /// <summary>
        /// The colour factor callback is required and is stored to be called later; the ship may be
        /// null and can be set afterwards.
        /// </summary>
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
            // The delegated renderer goes just before the normal-state text renderer, so the ship
            // graphic is drawn beneath the label text; the text stays bottom-aligned so it does
            // not cover the icon.
            Components.Insert(Components.IndexOf(StateNormalTextRenderer),
                new WidgetDelegatedRenderer(OnRender, StateNormalNineSlice));
        }
    }

}
