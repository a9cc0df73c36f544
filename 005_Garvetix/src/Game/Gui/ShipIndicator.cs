/*
 * A round clickable marker for one ship, sized GhostSize square and hit-tested as a circle. Its
 * dot sprites show only while _showDot is on, because each state's own toggle is wrapped in an
 * AndToggle with it. Three delegated renderers for pulse, arrow and ghost sit at the front of the
 * component list. Left click selects the ship or focuses the camera on it, the UIFocusClick input
 * focuses the camera anchored to the left corner, and ShowPing adds a short-lived fading ring that
 * removes itself.
 */
using System;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;

namespace Garvetix.Game.Gui
{
	partial class ShipIndicator : Button
	{
		readonly GameGui _gui;
		/// <summary>
		/// Starts off, so none of the four state nine-slices shows its dot until this is switched
		/// on.
		/// </summary>
		readonly SimpleToggle _showDot = new SimpleToggle(false);

		readonly WidgetDelegatedRenderer _pulse;
		readonly WidgetDelegatedRenderer _arrow;
		readonly WidgetDelegatedRenderer _ghost;

		bool _isOnScreen;
		Vector2 _arrowLoc;
		Direction _arrowRot;
		float _alpha;

		public Ship Ship { get; }
		public ShipIndicatorRules Rules => _gui.Rules.ShipIndicators;
		public bool IsEdgeIndicator => !_isOnScreen;
		public bool IsOutOfSightIndicator => _pulse.SelfActive;
		/// <summary>
		/// True only when the indicator is on screen and its pulse renderer is not active.
		/// </summary>
		public bool IsZoomedOutIndicator => !IsEdgeIndicator && !IsOutOfSightIndicator;

		public ShipIndicator(GameGui gui, Ship ship)
		{
			if (gui == null)
				throw new ArgumentNullException(nameof(gui));
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));

			_gui = gui;

			Ship = ship;

			Size = new Vector2(Rules.GhostSize, Rules.GhostSize);

			StateNormalNineSlice.Flags = NineSliceFlags.UseCenter;
			StateNormalNineSlice.CenterSprite.CopyFrom(Rules.DotNormalSprite);

			StateHighlightedNineSlice.Flags = NineSliceFlags.UseCenter;
			StateHighlightedNineSlice.CenterSprite.CopyFrom(Rules.DotHighlightedSprite);

			StatePressedNineSlice.Flags = NineSliceFlags.UseCenter;
			StatePressedNineSlice.CenterSprite.CopyFrom(Rules.DotPressedSprite);

			StateDisabledNineSlice.Flags = NineSliceFlags.UseCenter;
			StateDisabledNineSlice.CenterSprite.CopyFrom(Rules.DotNormalSprite);

			ComponentToggles[StateNormalNineSlice] = new AndToggle(ComponentToggles[StateNormalNineSlice], _showDot);
			ComponentToggles[StateHighlightedNineSlice] = new AndToggle(ComponentToggles[StateHighlightedNineSlice], _showDot);
			ComponentToggles[StatePressedNineSlice] = new AndToggle(ComponentToggles[StatePressedNineSlice], _showDot);
			ComponentToggles[StateDisabledNineSlice] = new AndToggle(ComponentToggles[StateDisabledNineSlice], _showDot);

			StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
			StateNormalTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ScaleToFit;
			// Normal-state text is forced on and disabled-state text forced off, replacing the
			// button's own toggles for them.
			ComponentToggles[StateNormalTextRenderer] = new SimpleToggle(true);
			ComponentToggles[StateDisabledTextRenderer] = new SimpleToggle(false);

			StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
			StateHighlightedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ScaleToFit;
			StateHighlightedTextRenderer.XmlFormatting = true;
			StatePressedTextRenderer.CopySettingsFrom(StateHighlightedTextRenderer);

			CustomShapeFunc = ShapeFunc;

			// Indices 0 to 2 put pulse, arrow and ghost ahead of the button's own components, in
			// that order.
			Components.Insert(0, _pulse = new WidgetDelegatedRenderer(OnRenderPulse, this));
			Components.Insert(1, _arrow = new WidgetDelegatedRenderer(OnRenderArrow, this));
			Components.Insert(2, _ghost = new WidgetDelegatedRenderer(OnRenderGhost, this));

			Clicked += OnLeftClicked;
			ConfigureAltClick(Inputs.General.UIFocusClick, OnMiddleClicked);
		}

		public void ShowPing(bool sound)
		{
			var startTime = App.Clock.Time;
			// Declared before the lambda so the lambda can refer to its own renderer and remove
			// it.
			WidgetDelegatedRenderer renderer = null;

			// To reduce allocations, the widget renderer is removed when the animation finishes.
			renderer = new WidgetDelegatedRenderer(gui =>
			{
				const float duration = 2;

				// This is the time elapsed since the ping began, in seconds.
				var left = (App.Clock.Time - startTime).Seconds;

				if (left < duration)
				{
					// Full strength for the first second, then a linear fade: at 1.5 s elapsed
					// alpha is (2 - 1.5) / 1 = 0.5.
					var alpha = left < duration / 2 ? 1 : (duration - left) / (duration / 2);
					// A tenth of GhostSize, e.g. 4 for a size of 40.
					var margin = (Rules.GhostSize - Rules.GhostSize * 0.80f) * 0.5f;
					var rect = ScreenRect.GetShrinked(new Vector2(margin, margin));
					// Also scaled by the indicator's own _alpha, so an _alpha of 0 hides the ping
					// as well.
					var color = Halfling.Graphics.Color.FromBytes(255, 119, 0) * alpha * _alpha;
					App.Graphics2D.Drawing.DrawRectangle(Rules.PingSprite, rect, 0, color);
				}
				else
				{
					// Remove the renderer once it has faded.
					Components.Remove(renderer);
				}

			}, this);

			// Each call adds a separate renderer, so pings in quick succession overlap.
			Components.Add(renderer);

			if (sound)
				App.Audio.Play(Rules.PingSound, AudioGroups.Interface);
		}

		void OnLeftClicked(object sender, EventArgs e)
		{
			bool toggle = Inputs.View.FocusCursorMode;

			// In focus-cursor mode, or when the ship is already the single selection or cannot be
			// selected, the click only moves the camera and the selection is left unchanged.
			if (toggle || _gui.Sim.PlayerInput.GetSingleSelectedShip(true) == Ship || !Ship.IsSelectable)
			{
				_gui.Sim.Camera.ViewController.FocusOn(Ship,
					appendToGroup: Inputs.Game.AppendSelection,
					setCameraMode: true,
					useZoomOut: false,
					delayTranslation: true,
					forceZoomIn: false,
					anchorLeftCorner: false,
					justShowOffscreenIndications: false,
					centerZoomCursor: true
					);

				return;
			}

			// Without the append input the selection is replaced; with it, the ship's membership
			// is toggled.
			if (!Inputs.Game.AppendSelection)
				_gui.Sim.PlayerInput.SelectedShips.Clear();

			// Toggle.
			if (Inputs.Game.AppendSelection && _gui.Sim.PlayerInput.SelectedShips.Contains(Ship))
				_gui.Sim.PlayerInput.SelectedShips.Remove(Ship);
			else
				_gui.Sim.PlayerInput.SelectedShips.Add(Ship);

			// Plays whether the ship was added or removed.
			App.Audio.Play(_gui.Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
		}

		void OnMiddleClicked(object sender, EventArgs e)
		{
			// Unlike left click, this never appends to a group, anchors to the left corner and
			// forces zoom-in only in focus-cursor mode.
			_gui.Sim.Camera.ViewController.FocusOn(Ship,
				appendToGroup: false,
				setCameraMode: true,
				useZoomOut: false,
				delayTranslation: true,
				forceZoomIn: Inputs.View.FocusCursorMode,
				anchorLeftCorner: true,
				justShowOffscreenIndications: false,
				centerZoomCursor: true
				);
		}

		bool ShapeFunc(Widget widget, Vector2 uiMouseLoc)
		{
			var rect = ScreenRect; // Use ScreenRect instead of CustomShapeRect to allow for animation.
			var center = (Vector2)rect.Center;
			// Radius is half of GhostSize, so for a size of 40 only points within 20 of the centre
			// hit and the square's corners do not count.
			return new Circle(center, Rules.GhostSize / 2f).Contains(uiMouseLoc);
		}
	}
}
