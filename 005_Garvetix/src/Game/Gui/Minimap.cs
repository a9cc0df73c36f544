#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Input;
using Halfling.Graphics;
using Halfling.Logging;
using Halfling.Threading;
using Halfling.Pooling;

namespace Garvetix.Game.Gui;

partial class Minimap : SimpleBox, IDisposable
{
	public GameRoot Game { get; }
	public SimRoot Sim => Game.Sim;
	public MinimapRules Rules => Game.Rules.GameGui.Minimap;

	public Vector2? WorldMouseLoc
	{
		get
		{
			if(!IsMouseOver) return null;

			return GetWorldPoint(Root.UIMouseLocation, GetMinimapWorldRect(), Children.RectProvider.ScreenRect);
		}
	}

	readonly Dictionary<Ship, ShipWidget> _shipWidgets = new();

	RenderTarget? _sightTarget;

	// Like the scene's sight mask: both blend with Max so overlapping circles merge; the inner
	// disc is solid and the outer ring fades to nothing over the edge.
	readonly CircleRenderer _innerSightCircle = new CircleRenderer()
	{
		QuadCount = 64,
		TargetBlendMode = TargetBlendMode.Max,
		VertexColor = Color.White,
		InnerRadius = 0f,
	};
	readonly CircleRenderer _outerSightCircle = new CircleRenderer()
	{
		QuadCount = 64,
		TargetBlendMode = TargetBlendMode.Max,
		InnerVertexColor = Color.White,
		OuterVertexColor = Color.Zero,
	};

	public Minimap(GameRoot game, GameGui gui)
	{
		Game = game ?? throw new ArgumentNullException(nameof(game));

		Size = new Vector2(174, 174);
		Children.ClipChildren = true;

		// Inserted just before Children so the background is drawn beneath the ship widgets.
		Components.Insert(Components.IndexOf(Children), new WidgetDelegatedRenderer(OnRenderBackground, Children.RectProvider));

		Components.Add(WidgetFader.ShowWhenMapHidden(game, true, true, new Vector2(0, 200)));

		gui.IndicatorBlockers.Add(this);

		var catcher = new DynamicWidget
		{
			AnchorRect  = AnchorPresets.Fill,
			StateNormalNineSlice = { Flags = 0 },
			StateHighlightedNineSlice = { Flags = 0 },
			StatePressedNineSlice = { Flags = 0 },
			StateDisabledNineSlice = { Flags = 0 },
		};
		catcher.InputStateController.MouseButton = new MultiInputButton(App.Input, ButtonCombineMode.AnyPressed, new IInputButton[] {
			Inputs.General.UIClick,
			Inputs.Game.Command,
			Inputs.View.DragFocus,
		});
		catcher.InputStateController.InputStateChanged += OnClickCatcherStateChanged;

		AddChild(catcher);

		this.BeforeInputWhileActive(OnBeforeInput);
		this.BeforeDrawWhileActive(OnUpdateMinimap);
	}

	public void Dispose()
	{
		_sightTarget?.Dispose();
		_innerSightCircle.Dispose();
		_outerSightCircle.Dispose();
	}

	public Ship? GetShipUnderCursor()
	{
		if(!IsMouseOver) return null;

		// Walks children from last to first so the topmost drawn ship wins where widgets overlap.
		for(int i = Children.Count - 1; i >= 0; i--)
		{
			var widget = Children[i] as ShipWidget;
			// A widget may still exist for a ship that has left the sim until the next update
			// removes it, so such ships are skipped.
			if(widget is null || !widget.IsMouseOver || !widget.Ship.ExistsInSim(Sim)) continue;

			return widget.Ship;
		}
		return null;
	}

	partial class ShipWidget : Image
	{
		static MinimapRules s_rules => GameApp.Rules.Game.GameGui.Minimap;

		public Ship Ship { get; }

		ISprite? _curSprite;

		public ShipWidget(Ship ship)
		{
			Ship = ship ?? throw new ArgumentNullException(nameof(ship));

			NineSlice.Flags = 0;

			// Blocking self and parents stops a ship click from also reaching the click catcher
			// behind it.
			InputBlockMode = InputBlockMode.SelfAndParents;

			ConfigureAltClick(Inputs.General.UIClick, OnFocusClicked);
			ConfigureAltClick(Inputs.General.UIFocusClick, OnFocusClicked);
		}

		/// <summary>
		/// Places the pip at the ship's spot in the panel (the inverse of GetWorldPoint) and shows
		/// the friendly, enemy or neutral pip in the mode's colour for the ship.
		/// </summary>
		public void Update(RotRect minimapWorldRect)
		{
			var sprite = Ship.IsAlliesWithLocalPlayer ? s_rules.FriendlyPipSprite
				: Ship.IsEnemiesWithLocalPlayer ? s_rules.EnemyPipSprite
				: s_rules.NeutralPipSprite;
			if(!ReferenceEquals(sprite, _curSprite))
			{
				_curSprite = sprite;
				Sprite.CopySpriteFrom(sprite);
			}
			Sprite.VertexColor = Ship.Game.Mode.GetShipIndicatorColor(Ship);

			var pivot = minimapWorldRect.Location;
			var worldLoc = Ship.WorldCenter.RotateAround(ref pivot, (Direction)(-(float)minimapWorldRect.Rotation));
			var panelRect = Parent?.RectProvider.ScreenRect ?? Rect.Zero;
			var uiLoc = new Vector2(
				Mathx.Lerp(panelRect.Left, panelRect.Right, Mathx.InverseLerp(minimapWorldRect.Left, minimapWorldRect.Right, worldLoc.X)),
				Mathx.Lerp(panelRect.Top, panelRect.Bottom, Mathx.InverseLerp(minimapWorldRect.Top, minimapWorldRect.Bottom, worldLoc.Y)));
			var size = sprite?.Size ?? Vector2.Zero;
			ScreenRect = Rect.CenteredOn(uiLoc, size);
		}

		void OnFocusClicked(object? sender, EventArgs e)
		{
			Ship.Sim?.Camera.ViewController.FocusOn(Ship, false, true,
				false, Inputs.View.FocusCursorMode, true);
		}
	}

	/// <summary>
	/// Maps a UI point to world space: normalise within the panel rect to 0..1 per axis, lerp
	/// across the unrotated world rect, then rotate about the rect's location by its rotation.
	/// </summary>
	private static Vector2 GetWorldPoint(Vector2 uiPoint, RotRect minimapWorldRect, Rect uiScreenRect)
	{
		var original = uiPoint;
		uiPoint.X = Mathx.InverseLerp(uiScreenRect.Left, uiScreenRect.Right, uiPoint.X);
		uiPoint.Y = Mathx.InverseLerp(uiScreenRect.Top, uiScreenRect.Bottom, uiPoint.Y);
		uiPoint.X = Mathx.Lerp(minimapWorldRect.Left, minimapWorldRect.Right, uiPoint.X);
		uiPoint.Y = Mathx.Lerp(minimapWorldRect.Top, minimapWorldRect.Bottom, uiPoint.Y);
		var pivot = minimapWorldRect.Location;
		uiPoint = uiPoint.RotateAround(ref pivot, minimapWorldRect.Rotation);

		// A degenerate panel or world rect makes InverseLerp divide by zero; the inputs are logged
		// before throwing so the cause can be traced.
		if(float.IsNaN(uiPoint.X) || float.IsNaN(uiPoint.Y))
		{
			Logger.Log($"uiPoint: {uiPoint}");
			Logger.Log($"original: {original}");
			Logger.Log($"minimapWorldRect: {minimapWorldRect}");
			Logger.Log($"uiScreenRect: {uiScreenRect}");
			throw new Exception($"GetWorldPoint returned NaN");
		}

		return uiPoint;
	}

	/// <summary>
	/// Draws the grid (GridResolution lines each way, in GridLineColor), the doodads shown on the
	/// minimap, the sight shroud and the main view's rect, mapped into the panel, under the ship
	/// pips.
	/// </summary>
	void OnRenderBackground(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
	{
		gfx.SetToMaterial(null);
		var lineColor = Rules.GridLineColor * colorScale;
		for(int i = 1; i < Rules.GridResolution; i++)
		{
			float t = i / (float)Rules.GridResolution;
			float x = Mathx.Lerp(uiScreenRect.Left, uiScreenRect.Right, t);
			float y = Mathx.Lerp(uiScreenRect.Top, uiScreenRect.Bottom, t);
			gfx.Draw(new Seg(new Segment(new Vector2(x, uiScreenRect.Top), new Vector2(x, uiScreenRect.Bottom)), lineColor));
			gfx.Draw(new Seg(new Segment(new Vector2(uiScreenRect.Left, y), new Vector2(uiScreenRect.Right, y)), lineColor));
		}

		// The view rect's corners are mapped one by one, since the minimap may be turned against the
		// camera.
		var worldRect = GetMinimapWorldRect();
		var viewRect = Sim.WorldViewRect;
		var pivot = worldRect.Location;
		Vector2 toPanel(Vector2 worldPoint)
		{
			var p = worldPoint.RotateAround(ref pivot, (Direction)(-(float)worldRect.Rotation));
			return new Vector2(
				Mathx.Lerp(uiScreenRect.Left, uiScreenRect.Right, Mathx.InverseLerp(worldRect.Left, worldRect.Right, p.X)),
				Mathx.Lerp(uiScreenRect.Top, uiScreenRect.Bottom, Mathx.InverseLerp(worldRect.Top, worldRect.Bottom, p.Y)));
		}
		// Doodads that show on the minimap draw themselves in world space, so the same mapping is
		// given to the graphics as a transform; pixelScale is world units per screen pixel, which
		// they use to keep line widths in pixels.
		var doodads = Sim.Doodads.MinimapDoodads;
		if(doodads.Count > 0)
		{
			var worldToPanel = GetWorldToPanelTransform(worldRect, uiScreenRect);
			float pixelScale = (worldRect.Right - worldRect.Left) / Mathx.Max(pixelRect.Width, 1);
			using(gfx.PushTransformMultiply(worldToPanel))
			{
				for(int i = 0; i < doodads.Count; i++)
					doodads[i].DrawOnMinimap(pixelScale, colorScale, worldRect);
			}
		}

		DrawShroud(gfx, uiScreenRect, pixelRect, worldRect, colorScale);

		var center = toPanel(viewRect.Center);
		float scale = uiScreenRect.Width / Mathx.Max(worldRect.Width, 1f);
		var size = new Vector2(viewRect.Width, viewRect.Height) * scale;
		Rules.ViewRectNineSlice.Draw(Rect.CenteredOn(center, size), (Direction)((float)viewRect.Rotation - (float)worldRect.Rotation), colorScale);
	}

	/// <summary>
	/// The mapping of the background's toPanel as a transform: turn about the world rect's
	/// location by minus its rotation, then stretch its bounds over the panel.
	/// </summary>
	static Matrix GetWorldToPanelTransform(RotRect worldRect, Rect uiScreenRect)
	{
		var pivot = worldRect.Location;
		return Matrix.Translation(uiScreenRect.Left, uiScreenRect.Top)
			* Matrix.Scaling(uiScreenRect.Width / Mathx.Max(worldRect.Right - worldRect.Left, 1f), uiScreenRect.Height / Mathx.Max(worldRect.Bottom - worldRect.Top, 1f))
			* Matrix.Translation(-worldRect.Left, -worldRect.Top)
			* Matrix.Translation(pivot)
			* Matrix.RotationZ(-(float)worldRect.Rotation)
			* Matrix.Translation(-pivot);
	}

	/// <summary>
	/// Darkens what lies outside the local player's sight, as the main view's shroud does: the
	/// sight circles are drawn white into a screen-sized mask through the world-to-panel mapping,
	/// their last SightMaskEdgeSize pixels fading out, and the shroud material covers the panel
	/// reading that mask as the sight target. Nothing is drawn when one circle holds the whole
	/// minimap.
	/// </summary>
	void DrawShroud(GraphicsManager gfx, Rect uiScreenRect, IntRect pixelRect, RotRect worldRect, Color colorScale)
	{
		var circles = Sim.Ships.GetSightCirclesForLocalPlayer();
		using var worldCircles = TempList<Circle>.Alloc();
		for(int i = 0; i < circles.Count; i++)
		{
			var (circle, ship) = circles[i];
			// Circles tied to a ship are in that ship's physics space.
			var worldCircle = new Circle(ship?.Physics.ConvertWorldPointFromPhysics(circle.Center) ?? circle.Center, circle.Radius);
			if(worldCircle.Contains(worldRect))
				return;
			worldCircles.Add(worldCircle);
		}

		var worldToPanel = GetWorldToPanelTransform(worldRect, uiScreenRect);
		float edge = Rules.SightMaskEdgeSize * (worldRect.Right - worldRect.Left) / Mathx.Max(pixelRect.Width, 1);

		gfx.UpdateOrCreateFullViewportRenderTarget(ref _sightTarget);
		// The target cannot be drawn into while it is bound as shader input.
		gfx.SetTexture(ShaderConstantIDs.SightTarget, null);
		using(gfx.PushRenderTarget(_sightTarget))
		{
			gfx.Clear(Color.Zero, 1f, 0);
			using(gfx.PushTransformMultiply(worldToPanel))
			{
				foreach(var circle in worldCircles)
				{
					if(!worldRect.IntersectsWith(circle))
						continue;
					_innerSightCircle.Thickness = Mathx.Max(circle.Radius - edge, 0f);
					_innerSightCircle.Draw(gfx, circle.Center, Color.White);
					_outerSightCircle.InnerRadius = _innerSightCircle.Thickness;
					_outerSightCircle.Thickness = circle.Radius - _innerSightCircle.Thickness;
					_outerSightCircle.Draw(gfx, circle.Center, Color.White);
				}
			}
		}

		gfx.SetTexture(ShaderConstantIDs.SightTarget, _sightTarget);
		gfx.SetToMaterial(Rules.ShroudMaterial);
		gfx.Draw(new Quad(uiScreenRect, colorScale));
		// The scene's own mask is bound again for whatever draws the sim next.
		gfx.SetTexture(ShaderConstantIDs.SightTarget, Sim.Rendering.SightMask);
	}

	void OnBeforeInput(object? sender, EventArgs e)
	{
		// The minimap only takes input while a focus click or an allowed UI click is down or just
		// released, so it does not swallow other input otherwise.
		SelfInputActive = Inputs.General.UIFocusClick ||
			Inputs.General.UIFocusClick.WasReleased ||
			((Inputs.General.UIClick || Inputs.General.UIClick.WasReleased) && !(Game.Gui.GetSelectionState()?.DisableMinimapClicking ?? false));
		InputBlockMode = SelfInputActive ? InputBlockMode.SelfAndParents : InputBlockMode.None;
	}

	private void OnUpdateMinimap(object? sender, EventArgs e)
	{
		// Hidden ships are gathered first and removed afterwards because removing from
		// _shipWidgets while enumerating its keys would invalidate the enumerator.
		using var stack = TempList<Ship>.Alloc();
		// Remove hidden ship widgets
		foreach(var ship in _shipWidgets.Keys)
		{
			if(!ship.ShouldShowInMinimap(Sim)) stack.Add(ship);
		}
		foreach(var ship in stack)
		{
			var widget = _shipWidgets[ship];
			Children.Remove(widget);
			_shipWidgets.Remove(ship);
		}

		// Update ship widgets
		var minimapWorldRect = GetMinimapWorldRect();
		foreach(var ship in Sim.Ships)
		{
			if(!ship.ShouldShowInMinimap(Sim)) continue;

			if(!_shipWidgets.TryGetValue(ship, out var widget))
			{
				widget = new ShipWidget(ship);
				Children.Add(widget);
				_shipWidgets.Add(ship, widget);
			}
			widget.Update(minimapWorldRect);
		}
	}

	/// <summary>
	/// The squared, inflated bounds of everything to show, rotated by the camera rotation when
	/// RotateMinimap is on, so the square panel keeps the world's aspect.
	/// </summary>
	private RotRect GetMinimapWorldRect()
	{
		var minimapRot = Settings.RotateMinimap ? Sim.Camera.Rotation : Direction.Zero;

		// Calculate which world-space region to show, and rotate by minimapRot
		Rect? finalWorldRect = null;
		foreach(var rectUntrans in GetRectsToShow(minimapRot))
		{
			// Build the AABB of all things that need to been seen...
			var rect = rectUntrans.RotateAroundOrigin(-(float)minimapRot).BoundingRect;
			if(!finalWorldRect.HasValue) finalWorldRect = rect;
			else
			{
				var curRect = finalWorldRect.Value;
				finalWorldRect = Rect.BoundRects(ref curRect, ref rect);
			}
		}

		// ...then square that to make it fit nicely in a square minimap
		var worldRect = finalWorldRect ?? Rect.Zero;
		// Squaring around the old centre, e.g. a 400 by 100 box becomes 400 by 400 with the same
		// centre, so ships are not stretched on the square panel.
		var bigger = Mathx.Max(worldRect.Width, worldRect.Height);
		var origCenter = worldRect.Center;
		var finalSize = new Vector2(bigger, bigger);
		worldRect = Rect.CenteredOn(ref origCenter, ref finalSize);
		worldRect = worldRect.Inflate(Rules.WorldRectInflate);
		return worldRect.RotateAroundOrigin(minimapRot);
	}

	private IEnumerable<RotRect> GetRectsToShow(Direction minimapRot)
	{
		// The camera's view rect is always included, so the sequence is never empty and the
		// minimap always contains what is on screen.
		yield return Sim.WorldViewRect;

		// Show all ships that appear in the minimap
		foreach(var ship in Sim.Ships)
		{
			if(!ship.ShouldShowInMinimap(Sim)) continue;

			RotRect rect;
			// Local player ships contribute their whole sight circle so their sensor range stays
			// in view; other ships only add a zero-size point at their location.
			if(ship.IsLocalPlayerShip)
			{
				rect = ship.Sensors.WorldSightCircle.BoundingRect.RotateAroundCenter(minimapRot);
			}
			else
			{
				rect = RotRect.CenteredOn(ship.WorldLocation, Vector2.Zero, minimapRot);
			}
			yield return rect;
		}

		// Show anything else extra
		foreach(var extra in Sim.Mode.GetMinimapViewRects(minimapRot))
		{
			yield return extra;
		}
	}

	private void OnClickCatcherStateChanged(object? sender, Halfling.Events.ValueChangedEventArgs<InputState> e)
	{
		if(e.NewValue == InputState.Pressed)
		{
			// Subscribing here rather than acting once turns a single press into a continuous drag
			// handled by OnClickingCatcher.
			AfterFrameInput += OnClickingCatcher;
		}
	}

	private void OnClickingCatcher(object? sender, EventArgs e)
	{
		// The press only subscribes this handler; it keeps running every frame while UIClick or
		// DragFocus is held, so dragging keeps moving the camera, and it unsubscribes itself on
		// the first frame neither is down.
		var uiPoint = GetWorldPoint(Root.UIMouseLocation, GetMinimapWorldRect(), Children.RectProvider.ScreenRect);
		if(Inputs.General.UIClick || Inputs.View.DragFocus)
		{
			Sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(uiPoint), false,
				false,
				true, false, false, false, false, false);
		}
		else AfterFrameInput -= OnClickingCatcher;
	}
}
