using Garvetix.GalaxyMap;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;

#nullable enable

namespace Garvetix.Game.SelectionStates;

internal abstract partial class BaseSelectionState(GameRoot game) : ISelectionState
{
	private static readonly HashSet<CommonBasePart> s_flashingParts = [];
	private static readonly HashSet<CommonBaseDoor> s_flashingDoors = [];
	/// <summary>
	/// One renderer is shared by every state; DrawText overwrites its text, rect, scale and
	/// alignment on each call.
	/// </summary>
	private static readonly TextRenderer s_textRenderer = new(
		"",
		IntRect.Zero,
		PerformanceMode.Dynamic)
	{
		Font = WidgetRules.Instance.ShadowFont,
		OversizeMode = OversizeMode.None,
		FontSize = 16,
		XmlFormatting = true,
		UseOrthographicTransforms = true,
	};

	public GameRoot Game { get; } = game ?? throw new ArgumentNullException(nameof(game));
	public SimRoot Sim => Game.Sim;
	/// <summary>
	/// The galaxy map of the game, which the map states draw on and pick nodes from.
	/// </summary>
	public MapRoot Map => Game.Map;
	public bool IsSelected => Game.Gui.GetSelectionState() == this;
	public virtual bool ClearOnEscape => true;
	/// <summary>
	/// Whether a right click clears this state, as Escape does.
	/// </summary>
	public virtual bool ClearOnRightClick => false;
	public virtual bool DisableMiniviewClickToFocus => false;
	public virtual bool DisableCameraPan => false;
	public virtual bool DisableCameraRotation => false;
	public virtual bool DisableCameraZoom => false;
	public virtual bool DisableSplitShipSelection => false;
	public virtual bool DisableMinimapClicking => false;
	public virtual bool AllowShipSelectionHotkeys => false;
	public virtual bool AllowPartSelectionHotkeys => false;
	public virtual bool AllowStandardMiniviewInteraction => false;
	public virtual bool IsTempDisabled => false;
	/// <summary>
	/// Whether the usual overlays of the selected ships (their selection boxes) are left out while
	/// this state draws its own.
	/// </summary>
	public virtual bool DisableSelectionOverlays => false;
	/// <summary>
	/// Whether the simulation's background grid is hidden while this state is selected (a state
	/// that draws a grid of its own).
	/// </summary>
	public virtual bool HideBackgroundGrid => false;
	/// <summary>
	/// How much the object indicators can be used while this state is selected.
	/// </summary>
	public virtual IndicatorInteractionsMode AllowIndicatorInteractions => IndicatorInteractionsMode.Full;

	public virtual void OnSelected() { }
	public virtual void OnDeselected() { }

	public virtual bool TryReset() => false;

	public virtual void DrawUnderlay() { }
	public virtual void DrawOverlay() { }
	public virtual void DrawMiniviewOverlay() { }
	/// <summary>
	/// Draws over the game's GUI, in screen space.
	/// </summary>
	public virtual void DrawGuiOverlay() { }
	/// <summary>
	/// Draws under the galaxy map's nodes; <paramref name="scale"/> is the map's zoom scale.
	/// </summary>
	public virtual void DrawMapUnderlay(float scale) { }
	/// <summary>
	/// Draws over the galaxy map's nodes; <paramref name="scale"/> is the map's zoom scale.
	/// </summary>
	public virtual void DrawMapOverlay(float scale) { }
	void ISelectionState.Input()
	{
		// Passes through to Input only while world mouse input is enabled; otherwise NoInput runs
		// in its place.
		if (Garvetix.Input.Inputs.WorldMouseInputEnabled)
		{
			Input();
		}
		else
		{
			NoInput();
		}
	}
	public virtual void Input() { }
	public virtual void NoInput() { }
	public virtual void InputMiniview() { }

	/// <summary>
	/// The cell under a ship-space point, for a single-cell part.
	/// </summary>
	protected static IntVector2 GetPartLoc(Vector2 shipPoint) => GetPartLoc(shipPoint, IntVector2.One);

	protected static IntVector2 GetPartLoc(Vector2 shipPoint, IntVector2 partSize)
	{
		Vector2 a = shipPoint;
		// Shifts the point from the part's centre to its first cell's centre, so the part centres
		// on the cursor; a width of 3 moves X by -1, a width of 2 moves it by -0.5.
		a.X += (-partSize.X / 2f) + 0.5f;
		a.Y += (-partSize.Y / 2f) + 0.5f;
		return Ship.GetCellFromShipLoc(a);
	}

	/// <summary>
	/// The door place nearest a ship-space point among the four edges of its cell: one between two
	/// planned parts that may hold a door, within 0.3 cells of the edge's middle; null if none.
	/// </summary>
	protected static DoorLocation? GetBlueprintDoorLocation(Ship ship, Vector2 shipPoint)
	{
		IntVector2 cell = Ship.GetCellFromShipLoc(shipPoint);
		return GetClosestValidBlueprintDoorLoc(ship, shipPoint,
			new DoorLocation(cell, DoorOrientation.Vertical), new DoorLocation(cell, DoorOrientation.Horizontal),
			new DoorLocation(cell + new IntVector2(1, 0), DoorOrientation.Vertical), new DoorLocation(cell + new IntVector2(0, 1), DoorOrientation.Horizontal));
	}

	private static DoorLocation? GetClosestValidBlueprintDoorLoc(Ship ship, Vector2 shipPoint, params DoorLocation[] doors)
	{
		DoorLocation? result = null;
		// Squared-distance threshold: only doors whose centre lies within 0.3 cells of the point
		// (0.3² = 0.09) are candidates, and the nearest one wins.
		float closestDistanceSquared = 0.09f;
		for (int i = 0; i < doors.Length; i++)
		{
			DoorLocation doorLoc = doors[i];
			BlueprintPart? blueprintPart = ship.BlueprintParts[doorLoc.Cell, PartRectType.Normal];
			BlueprintPart? oppositeBlueprintPart = ship.BlueprintParts[doorLoc.OppositeCell, PartRectType.Normal];
			// Skip a door slot with no part on either side, with the same part on both sides, or
			// where neither side is walled and both sides agree on being external; an empty cell
			// counts as external.
			if (blueprintPart == null && oppositeBlueprintPart == null
				|| blueprintPart == oppositeBlueprintPart
				|| (blueprintPart?.Rules.IsWalled != true && oppositeBlueprintPart?.Rules.IsWalled != true
					&& (blueprintPart?.Rules.IsExternal ?? true) == (oppositeBlueprintPart?.Rules.IsExternal ?? true)))
			{
				continue;
			}

			if (shipPoint.DistanceSquaredTo(doorLoc.Center) is var distanceSquared && distanceSquared < closestDistanceSquared)
			{
				result = doorLoc;
				closestDistanceSquared = distanceSquared;
			}
		}

		return result;
	}

	protected void CreateFloatingCostText(int cost, Vector2 pos)
	{
		// A cost of zero draws no text; a negative cost is a refund and is shown with a plus sign
		// in the refund colour.
		if (cost > 0)
		{
			Game.Gui.CreateFloatingText(
				cost.ToMoneyString(),
				pos,
				WidgetRules.Instance.MoneyTextColor,
				1f, new Vector2(0f, -50f), 1f);
		}
		else if (cost < 0)
		{
			Game.Gui.CreateFloatingText(
				"+" + (-cost).ToMoneyString(),
				pos,
				WidgetRules.Instance.MoneyRefundTextColor,
				1f, new Vector2(0f, -50f), 1f);
		}
	}

	protected void DrawRect(Rect rect, Color borderColor, Color fillColor)
	{
		App.Graphics.SetToMaterial(null);
		App.Graphics.Draw(new Quad(rect, fillColor));
		App.Graphics.Draw(new Seg(rect.LeftEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.TopEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.RightEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.BottomEdge, borderColor));
	}

	protected void DrawXRect(Rect rect, Color borderColor, Color fillColor)
	{
		App.Graphics.SetToMaterial(null);
		App.Graphics.Draw(new Quad(rect, fillColor));
		App.Graphics.Draw(new Seg(rect.LeftEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.TopEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.RightEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.BottomEdge, borderColor));
		App.Graphics.Draw(new Seg(new Segment(rect.TopLeftCorner, rect.BottomRightCorner), borderColor));
		App.Graphics.Draw(new Seg(new Segment(rect.TopRightCorner, rect.BottomLeftCorner), borderColor));
	}

	protected void DrawText(Vector2 screenLoc, string text, HAlignment hAlignment = HAlignment.Left, VAlignment vAlignment = VAlignment.Top, Rect? avoidRect = null)
		=> DrawTextAt(screenLoc, text, hAlignment, vAlignment, avoidRect);

	private static void DrawTextAt(Vector2 screenLoc, string text, HAlignment hAlignment, VAlignment vAlignment, Rect? avoidRect)
	{
		s_textRenderer.Text = text;
		s_textRenderer.Rect = new IntRect((IntVector2)screenLoc, IntVector2.Zero);
		s_textRenderer.FontScale = GuiRoot.GlobalUIScale;
		s_textRenderer.HAlignment = hAlignment;
		s_textRenderer.VAlignment = vAlignment;
		if (avoidRect is Rect avoid)
		{
			// Checks the text's padded bounds against avoidRect and moves the text horizontally
			// just far enough to clear it.
			Rect rect = s_textRenderer.BoundingRect.Inflate(10f);
			if (avoid.IntersectsWith(rect))
			{
				IntRect textRect = s_textRenderer.Rect;
				// This condition holds whenever the rects overlap, so in practice the text is
				// pushed to the left of avoidRect.
				if (rect.Right > avoid.Left)
				{
					textRect.X -= (int)(rect.Right - avoid.Left);
				}
				else
				{
					textRect.X += (int)(avoid.Right - rect.Left);
				}
				s_textRenderer.Rect = textRect;
			}
		}

		// The backing box is drawn in screen space under an orthographic projection, behind the
		// text drawn afterwards.
		using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics)))
		{
			App.Graphics.SetToMaterial(null);
			Rect backingRect = s_textRenderer.BoundingRect.Inflate(4f);
			App.Graphics.Draw(new Quad(backingRect, new Color(0f, 0f, 0f, 0.5f)));
		}
		s_textRenderer.Draw();
	}

	/// <summary>
	/// Draws a hint text just below and right of the mouse cursor (see the static overload).
	/// </summary>
	protected void DrawTextUnderCursor(string text) => DrawTextUnderCursor(text, false);

	/// <summary>
	/// Draws a hint text just below and right of the mouse cursor, in screen space, on a dimmed box.
	/// The text may hold XML formatting.
	/// </summary>
	/// <param name="text">The text to draw.</param>
	/// <param name="immediate">
	/// Passed by states that draw the text outside their usual overlay pass. The text is drawn at
	/// once either way: no deferred cursor-text pass is known to the code here.
	/// </param>
	public static void DrawTextUnderCursor(string text, bool immediate = false)
	{
		// The text starts a little right of and below the cursor's hot spot, so the cursor doesn't
		// cover its first letters.
		Vector2 loc = (Vector2)App.Mouse.Location + new Vector2(16f, 20f) * GuiRoot.GlobalUIScale;
		DrawTextAt(loc, text, HAlignment.Left, VAlignment.Top, null);
	}

	protected void DrawCostTextUnderCursor(int cost, bool showInsufficient = true, string? extraText = null)
	{
		// With showInsufficient, the Game-aware overload is used so the text can reflect whether
		// the player can afford the cost.
		string text = (showInsufficient ? cost.ToXmlCostString(Game) : cost.ToXmlCostString());
		if (!string.IsNullOrEmpty(extraText))
		{
			text += "\n" + extraText;
		}

		DrawTextUnderCursor(text);
	}

	protected async void FlashProhibitingPart(CommonBasePart part, bool flashProhibitedZone = false)
	{
		// The static set holds each part once, so a part already flashing is not flashed again,
		// even when another state asks for it.
		if (s_flashingParts.Add(part))
		{
			await BlueprintRenderer.FlashInvalidPart(
				part,
				Game.Rules.GameGui.Build.ErrorFlashCount,
				Game.Rules.GameGui.Build.ErrorFlashInterval,
				flashProhibitedZone);
			// Removed only after the flash sequence completes, which lets the part flash again on
			// a later error.
			s_flashingParts.Remove(part);
		}
	}
	protected async void FlashProhibitingDoor(CommonBaseDoor door)
	{
		// The same once-at-a-time rule as for parts, applied to doors.
		if (s_flashingDoors.Add(door))
		{
			await BlueprintRenderer.FlashInvalidDoor(
				door,
				Game.Rules.GameGui.Build.ErrorFlashCount,
				Game.Rules.GameGui.Build.ErrorFlashInterval);
			s_flashingDoors.Remove(door);
		}
	}
	protected void PlayErrorSound() => Game.Gui.PlayErrorSound();

	protected static bool TryGetInvalidReasonText(InvalidReasons reasons, out string? text)
	{
		if (reasons == InvalidReasons.None)
		{
			text = null;
			return false;
		}

		bool get(InvalidReasons reason, out string? str)
		{
			if((reasons & reason) != InvalidReasons.None)
			{
				// The enum member name forms the localization key, so renaming a member also
				// changes which string is looked up.
				str = Strings.GetText("BuildBox/InvalidReasons/" + reason);
				return true;
			}
			str = null;
			return false;
		}

		// Only the first matching reason in this order is returned, so several reasons set
		// together produce a single message.
		return get(InvalidReasons.ExistingPart, out text)
			|| get(InvalidReasons.MaxBordersExceeded, out text)
			|| get(InvalidReasons.ProhibitedZones, out text)
			|| get(InvalidReasons.NotContiguous, out text)
			|| get(InvalidReasons.CategorySlotsExceeded, out text)
			|| get(InvalidReasons.Blocked, out text)
			|| get(InvalidReasons.NotAllowed, out text);
	}
}
