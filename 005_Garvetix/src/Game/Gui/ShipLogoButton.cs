/*
 * A button that draws a ship's ghost as its logo, with bold bottom-aligned caption text in every
 * state. The ghost is drawn by a delegated renderer placed just before the normal text renderer in
 * the component list. Ship may be null or replaced later, since it is read on each render.
 */
using System;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Input;

namespace Garvetix.Game.Gui
{
	partial class ShipLogoButton : Button
	{
		/// <summary>
		/// Called on every render, so the tint can change without rebuilding the button.
		/// </summary>
		readonly Func<Color> _getColorFactor;

		public GameGuiRules Rules => GameApp.Rules.Game.GameGui;
		public GameRoot Game { get; }
		public Ship Ship { get; set; }

		public ShipLogoButton(GameRoot game, Ship ship, Func<Color> getColorFactor)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			if (getColorFactor == null)
				throw new ArgumentNullException(nameof(getColorFactor));

			Game = game;
			Ship = ship;
			_getColorFactor = getColorFactor;

			StateNormalTextRenderer.VAlignment = VAlignment.Bottom;
			StateNormalTextRenderer.FontStyle = FontStyle.Bold;

			StateHighlightedTextRenderer.VAlignment = VAlignment.Bottom;
			StateHighlightedTextRenderer.FontStyle = FontStyle.Bold;

			StatePressedTextRenderer.VAlignment = VAlignment.Bottom;
			StatePressedTextRenderer.FontStyle = FontStyle.Bold;

			StateDisabledTextRenderer.VAlignment = VAlignment.Bottom;
			StateDisabledTextRenderer.FontStyle = FontStyle.Bold;

			Components.Insert(Components.IndexOf(StateNormalTextRenderer),
				new WidgetDelegatedRenderer(OnRender, StateNormalNineSlice));
		}

		/// <summary>
		/// Draws the ship's ghost fitted into the button on its tighter axis, in the colour factor
		/// given times the logo colour factor. Nothing is drawn without a ship or parts.
		/// </summary>
		void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
		{
			if (Ship?.Parts.BoundingRect is not { } partBounds)
				return;
			Rect bounds = partBounds;
			// Fits the bounds on the tighter axis: a 100x50 rect and 200x50 bounds give min(0.5,
			// 1) = 0.5, then divided by UniformScale, e.g. 0.25 for a scale of 2.
			float scale = Mathx.Min(uiScreenRect.Width / bounds.Width, uiScreenRect.Height / bounds.Height) / Ship.UniformScale;
			// The ghost is centred in the rect, unrotated, pivoting on the bounds centre.
			Ship.Renderer.DrawShipGhost(uiScreenRect.Center, Direction.Zero, _getColorFactor() * Rules.ShipLogoColorFactor * colorScale, scale, bounds.Center);
		}
	}
}
