/*
 * A command-card button that turns on a targeting mode, in which clicks on ships, parts or points
 * near a ship become weapon target orders for the selected targetor parts. Before input on each
 * frame, OnUpdatingUIState gathers the targetors and sets whether the button is shown and enabled.
 * While the button is selected, TargetorState picks which target kinds apply, draws previews of
 * the tentative target and lines from each weapon, and turns a click release into one
 * MPEnqueueTargetsInput for the net manager. The button and its state share one
 * PartTargetorGuiRules, which sets the targetor ID, the allowed target kinds, snapping and
 * visuals.
 */
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Selection;
using Halfling.Input;
using Halfling.Pooling;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Garvetix.Game.Gui;

class PartTargetorButton : ImageListItem
{
	public GameRoot Game { get; }
	public Simulation.SimRoot Sim => Game.Sim;
	public PartTargetorGuiRules Rules { get; }		public ISelectionState SelectionState { get; }

	public PartTargetorButton(
		BaseCommandCard commandCard,
		PartTargetorGuiRules rules
	) : base(
		rules.ButtonSprite,
		ShipGui.SELECTABLE_SHIP_BUTTON
	) {
		if (commandCard  == null) throw new ArgumentNullException(nameof(commandCard ));
		if (rules        == null) throw new ArgumentNullException(nameof(rules       ));
		this.Game = commandCard.Game;
		this.Rules = rules;
		this.TextProvider = rules.ButtonTextKey;
		// Every visual state gets XML formatting, so markup in the text key renders the same
		// whether the button is normal, highlighted, pressed, disabled or selected.
		this.StateNormalTextRenderer     .XmlFormatting = true;
		this.StateHighlightedTextRenderer.XmlFormatting = true;
		this.StatePressedTextRenderer    .XmlFormatting = true;
		this.StateDisabledTextRenderer   .XmlFormatting = true;
		this.SelectedTextRenderer        .XmlFormatting = true;
		this.ToolTips.TextProvider = rules.ButtonToolTipKey;
		this.UserData = rules.SortOrder;
		// When the button stops being active its selection is dropped, and clicking it again while
		// it is selected deselects it.
		this.SelectionController.DeselectWhenDeactivated = true;
		this.SelectionController.EnableDeselect = true;
		this.ClickController.HotkeyMode = ClickMode.Single;
		this.SelectionState = new TargetorState(Game, rules);
		// Runs before this frame's input while the command card is active, so the active and
		// enabled flags and the hotkey are settled before clicks are handled.
		commandCard.BeforeInputWhileActive(OnUpdatingUIState);
	}
	private void OnUpdatingUIState(object sender, EventArgs e)
	{
		bool anyTargetorsSelected       = false;
		bool anyTargetorsCanAcceptTarget = false;
		using (var targetors = TempList<PartUITargetor>.Alloc())
		{
			// Selected parts take precedence: if any part is selected, only targetors on those
			// parts count, and selected ships are ignored.
			if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					var targetor = PartUITargetor.GetOnPart(part, Rules.TargetorID);
					if (targetor != null) targetors.Add(targetor);
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
					PartUITargetor.GetAllOnShip(ship, Rules.TargetorID, targetors);
			}
			// The first targetor on a locally commandable ship sets anyTargetorsSelected even if
			// it then fails. The loop stops at the first targetor that passes every check.
			// Example: targetor A is commandable but not operational, and targetor B is
			// operational, so A sets only "selected" and B sets "can accept" and ends the loop.
			foreach (var targetor in targetors)
			{
				if (!targetor.Ship.Commands.IsCommandableByLocalPlayer) continue;
				anyTargetorsSelected = true;
				if (!targetor.IsOperational) continue;
				if (targetor.Rules.RequiresCommand && !targetor.Ship.Commands.CanExecuteCommandsFromLocalPlayer) continue;
				anyTargetorsCanAcceptTarget = true;
				break;
			}
			// The hotkey clicks the button only while the button would also be enabled.
			if (anyTargetorsSelected && anyTargetorsCanAcceptTarget && Inputs.GetPartTargetorHotkey(Rules).WasPressed)
			{
				this.ClickController.InvokeClicked();
			}
			// The button is shown when any commandable targetor exists, and it accepts input only
			// when one of them can take a target now.
			this.SelfActive = anyTargetorsSelected;
			this.SelfInputActive = anyTargetorsCanAcceptTarget;
		}
	}
	class TargetorState : SelectionStates.BaseSelectionState
	{
		private readonly PartTargetorGuiRules _rules;

		/// <summary>
		/// Returns true so that miniview clicks in this state go to targeting rather than to the
		/// miniview's click-to-focus.
		/// </summary>
		public override bool DisableMiniviewClickToFocus => true;

		public TargetorState(
			GameRoot game,
			PartTargetorGuiRules rules
		) : base(game) {
			_rules = rules;
		}
		/// <summary>
		/// Only ship targets have an underlay. The first target kind that draws something ends the
		/// loop.
		/// </summary>
		public override void DrawUnderlay()
		{
			foreach (var targetorType in GetTargetorTypes())
			{
				bool drewSomething = false;
				switch(targetorType)
				{
				case PartTargetorTypes.Ships:
					drewSomething = DrawShipTargetUnderlays(miniview: false);
					break;
				}
				if (drewSomething) break;
			}
		}
		/// <summary>
		/// Target kinds are tried in GetTargetorTypes order, and the first one that draws wins.
		/// ShipLocalPoint always draws, so it acts as the fallback when a ship or part under the
		/// cursor is not targetable.
		/// </summary>
		public override void DrawOverlay()
		{
			foreach (var targetorType in GetTargetorTypes())
			{
				bool drewSomething = false;
				switch (targetorType)
				{
				case PartTargetorTypes.Ships:
					drewSomething = DrawShipTargetOverlays(miniview: false);
					break;
				case PartTargetorTypes.Parts:
					drewSomething = DrawPartTargetOverlays(miniview: false);
					break;
				case PartTargetorTypes.ShipLocalPoint:
					drewSomething = DrawShipLocalPointOverlays(miniview: false);
					break;
				}
				if (drewSomething) break;
			}
		}
		public override void DrawMiniviewOverlay()
		{
			foreach (var targetorType in GetTargetorTypes())
			{
				bool drewSomething = false;
				switch (targetorType)
				{
				case PartTargetorTypes.Ships:
					// The miniview has no separate underlay pass, so ship underlays and overlays
					// are drawn here together, and either one counts as drawn.
					drewSomething  = DrawShipTargetUnderlays(miniview: true);
					drewSomething |= DrawShipTargetOverlays(miniview: true);
					break;
				case PartTargetorTypes.Parts:
					drewSomething = DrawPartTargetOverlays(miniview: true);
					break;
				case PartTargetorTypes.ShipLocalPoint:
					drewSomething = DrawShipLocalPointOverlays(miniview: true);
					break;
				}
				if (drewSomething) break;
			}
		}
		/// <summary>
		/// Applies the rules' cursor when one is set. The first target kind whose handler acts on
		/// the click ends the loop, so a ship or part target takes priority over the point target
		/// that follows it.
		/// </summary>
		public override void Input()
		{
			if (_rules.Cursor != null)
				Game.Cursor = _rules.Cursor;
			foreach (var targetorType in GetTargetorTypes())
			{
				bool handledInput = false;
				switch (targetorType)
				{
				case PartTargetorTypes.Ships:
					handledInput = InputShipTargets(false);
					break;
				case PartTargetorTypes.Parts:
					handledInput = InputPartTargets(false);
					break;
				case PartTargetorTypes.ShipLocalPoint:
					handledInput = InputShipLocalPoint(false);
					break;
				}
				if (handledInput) break;
			}
		}
		public override void InputMiniview()
		{
			if (_rules.Cursor != null)
				Game.Cursor = _rules.Cursor;
			foreach (var targetorType in GetTargetorTypes())
			{
				bool handledInput = false;
				switch (targetorType)
				{
				case PartTargetorTypes.Ships:
					handledInput = InputShipTargets(true);
					break;
				case PartTargetorTypes.Parts:
					handledInput = InputPartTargets(true);
					break;
				case PartTargetorTypes.ShipLocalPoint:
					handledInput = InputShipLocalPoint(true);
					break;
				}
				if (handledInput) break;
			}
		}
		private bool DrawShipTargetUnderlays(bool miniview)
		{
			// In the miniview the tracked ship is used. Otherwise the ship under the cursor is
			// used, falling back to the ship under the mouse-over indicator.
			var ship = miniview ? Game.Gui.Miniview.TrackedShip : (Sim.PlayerInput.GetShipUnderCursor(null) ?? Game.Gui.GetMouseOverIndicatorShip());
			if (ship != null && CanTarget(ship))
			{
				// An override circle is drawn in white, and the default circle is tinted with the
				// current enemy colour.
				var tentativeTargetColor = _rules.OverrideTentativeTargetCircle != null ? Color.White : Settings.GetCurrentEnemyColor();
				var tentativeTargetCircle = _rules.OverrideTentativeTargetCircle ?? GameApp.Rules.Commands.WeaponTarget.TentativeTargetCircle;
				// The circle is a shared rules object changed in place, so its thickness is saved
				// and restored, and the scaling does not build up across frames. Example:
				// thickness 2 at scale 0.5 draws at 1, and the value returns to 2 afterwards.
				// InnerRadius is set again on every draw.
				var oldTentativeTargetCircleThickness = tentativeTargetCircle.Thickness;
				tentativeTargetCircle.InnerRadius = ship.Parts.BoundingRadius + 0.5f;
				tentativeTargetCircle.Thickness *= miniview ? Game.Gui.Miniview.CameraScale : Sim.Camera.UniformScale;
				tentativeTargetCircle.Draw(App.Graphics, ship.WorldCenter, tentativeTargetColor);
				tentativeTargetCircle.Thickness = oldTentativeTargetCircleThickness;
				return true;
			}
			return false;
		}
		private bool DrawShipTargetOverlays(bool miniview)
		{
			var ship = miniview ? Game.Gui.Miniview.TrackedShip : (Sim.PlayerInput.GetShipUnderCursor(null) ?? Game.Gui.GetMouseOverIndicatorShip());
			if (ship != null && CanTarget(ship))
			{
				DrawTargetLines(ship.WorldCenter, miniview, snap: false);
				return true;
			}
			return false;
		}
		private bool DrawPartTargetOverlays(bool miniview)
		{
			var part = miniview ? Game.Gui.Miniview.GetPartUnderCursor() : Sim.PlayerInput.GetPartUnderCursor();
			// The part must pass the category filter and be targetable by at least one eligible
			// targetor.
			if (part != null && ValidatePart(part) && CanTarget(part))
			{
				DrawTargetLines(part.WorldCenter, miniview, snap: false);
				// The frame is sized to the part, centred on it, and rotated with its ship.
				var rect = Rect.CenteredOn(part.WorldCenter, (Vector2)part.Size);
				if (_rules.OverrideTentativeTargetNineSlice != null)
					_rules.OverrideTentativeTargetNineSlice.Draw(rect, part.Ship.Rotation, Color.White, 0f, 1f);
				else
					GameApp.Rules.Commands.WeaponTarget.TentativeTargetNineSlice.Draw(rect, part.Ship.Rotation, Settings.GetCurrentEnemyColor(), 0f, 1f);
				Sim.Overlays.DrawStatusBarsFor(part);
				if (Settings.PartToolTips)
					Game.Gui.GameObjectForToolTip = part;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Always returns true, because any cursor position is a candidate point target.
		/// </summary>
		private bool DrawShipLocalPointOverlays(bool miniview)
		{
			var worldMouseLoc = miniview ? Game.Gui.Miniview.WorldMouseLoc : Sim.WorldMouseLoc;
			DrawTargetLines(worldMouseLoc, miniview, snap: true);
			return true;
		}
		/// <summary>
		/// Draws one line per weapon of each gathered targetor, from the weapon's world position to
		/// the target. The width factor is the square root of the zoom, so zoom 4 gives a factor of
		/// 2.
		/// </summary>
		private void DrawTargetLines(Vector2 worldTargetLoc, bool miniview, bool snap)
		{
			if (_rules.TentativeTargetLine != null)
			{
				float zoom = miniview ? Game.Gui.Miniview.CameraScale : Sim.Camera.WorldUniformScale;
				using (var targetors = TempList<PartUITargetor>.Alloc())
				{
					GetTargetors(targetors);
					foreach (var targetor in targetors)
					{
						var snappedTargetLoc = worldTargetLoc;
						// Snapping is done in each targetor's own ship space, so lines from
						// different ships may end at different points.
						if (snap)
						{
							var shipLoc = targetor.Ship.TransformPointFromWorld(worldTargetLoc);
							SnapShipLocalTarget(ref shipLoc, targetor);
							snappedTargetLoc = targetor.Ship.TransformPointToWorld(shipLoc);
						}
						foreach (var weaponID in targetor.Rules.Weapons)
						{
							var weapon = targetor.Part.GetComponent<Weapon>(weaponID);
							_rules.TentativeTargetLine.Draw(
								weapon.WorldLocation,
								snappedTargetLoc,
								Settings.GetCurrentEnemyColor(),
								0f,
								Mathx.Pow(zoom, 0.5f)
							);
						}
					}
				}
			}
		}
		private bool InputShipTargets(bool miniview)
		{
			// Acts on the release of either click. On success, clearing the state selection ends
			// targeting mode.
			if (Inputs.General.UIEitherClick.WasReleased)
			{
				var ship = miniview ? Game.Gui.Miniview.TrackedShip: (Sim.PlayerInput.GetShipUnderCursor(null) ?? Game.Gui.GetMouseOverIndicatorShip());
				if (ship != null)
				{
					// Appending keeps existing targets, and it is used only when the rules allow
					// it and the append modifier is held.
					bool append = _rules.AllowAppend && Inputs.Game.AppendSelection;
					if (DoTarget(ship, append))
					{
						Game.Gui.StateSelectionManager.ClearSelected();
						return true;
					}
				}
			}
			return false;
		}
		private bool InputPartTargets(bool miniview)
		{
			if (Inputs.General.UIEitherClick.WasReleased)
			{
				var part = miniview ? Game.Gui.Miniview.GetPartUnderCursor(): Sim.PlayerInput.GetPartUnderCursor();
				if (part != null && ValidatePart(part))
				{
					bool append = _rules.AllowAppend && Inputs.Game.AppendSelection;
					if (DoTarget(part, append))
					{
						Game.Gui.StateSelectionManager.ClearSelected();
						return true;
					}
				}
			}
			return false;
		}
		private bool InputShipLocalPoint(bool miniview)
		{
			if (Inputs.General.UIEitherClick.WasReleased)
			{
				bool append = _rules.AllowAppend && Inputs.Game.AppendSelection;
				// The target is built separately for each targetor. The mouse position is
				// converted into that targetor's ship space and snapped, so the stored target
				// moves with the ship.
				if (DoTarget(targetor => {
					var worldLoc = miniview ? Game.Gui.Miniview.WorldMouseLoc : Sim.WorldMouseLoc;
					var shipLoc = targetor.Ship.TransformPointFromWorld(worldLoc);
					SnapShipLocalTarget(ref shipLoc, targetor);
					return new ShipRelativeTarget(targetor.Part, shipLoc);
				}, append))
				{
					Game.Gui.StateSelectionManager.ClearSelected();
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Does nothing when there are no snap angles or the select-parts modifier is held. Each
		/// snap angle is an offset from the part's facing, and a ray is cast from the first
		/// weapon's ship-local position. The nearest ray is chosen, and if its distance is within
		/// SnapToAngleDistance the point is projected onto that ray. Example: with angles {0, 90},
		/// a cursor near the 90° ray is moved to its closest point on that ray. This requires the
		/// targetor to list at least one weapon.
		/// </summary>
		private void SnapShipLocalTarget(ref Vector2 shipLoc, PartUITargetor targetor)
		{
			if (_rules.SnapToAngles == null || _rules.SnapToAngles.Length == 0 || Inputs.Game.SelectParts)
				return;
			var weapon = targetor.Part.GetComponent<Weapon>(targetor.Rules.Weapons[0]);
			var weaponLoc = weapon.Location;
			var minAngle = new Direction();
			float minDistanceSq = float.MaxValue;
			foreach (var offsetAngle in _rules.SnapToAngles)
			{
				var angle = offsetAngle + targetor.Part.Direction;
				var targetRay = new Halfling.Geometry.Ray(weaponLoc, angle);
				var distanceSq = targetRay.DistanceTo(shipLoc);
				if (distanceSq < minDistanceSq)
				{
					minAngle = angle;
					minDistanceSq = distanceSq;
				}
			}
			if (minDistanceSq <= _rules.SnapToAngleDistance)
			{
				var snapRay = new Halfling.Geometry.Ray(weaponLoc, minAngle);
				shipLoc = snapRay.FindClosestPoint(shipLoc);
			}
		}
		private bool DoTarget(ITarget target, bool append)
		{
			return DoTarget(_ => target, append);
		}
		/// <summary>
		/// Collects targets from all eligible targetors into one input, with a fresh local target
		/// ID for each weapon. The input is enqueued even when it ended up empty, but only a
		/// non-empty input returns true. With no targetors at all, nothing is enqueued.
		/// </summary>
		private bool DoTarget(Func<PartUITargetor, ITarget> getTarget, bool append)
		{
			using (var targetors = TempList<PartUITargetor>.Alloc())
			{
				GetTargetors(targetors);
				if (targetors.Count > 0)
				{
					var input = new MPEnqueueTargetsInput(
						append: append,
						playLocalSound: true
					);
					foreach (var targetor in targetors)
					{
						if (targetor.Rules.RequiresCommand && !targetor.Ship.Commands.CanExecuteCommandsFromLocalPlayer) continue;
						if (!targetor.IsOperational) continue;
						var target = getTarget(targetor);
						// Skips a part that would target itself. This is compared by reference,
						// after getTarget has already run.
						if (targetor.Part == target) continue;
						if (!_rules.AllowSameShipTarget && targetor.Ship == target.Ship) continue;
						foreach (var weaponID in targetor.Rules.Weapons)
						{
							var weapon = targetor.Part.GetComponent<Weapon>(weaponID);
							var weaponTarget = new WeaponTarget(
								weapon,
								target,
								Game.AllocLocalTargetID()
							);
							input.Targets.Add((
								weapon,
								weaponTarget
							));
						}
					}
					Game.NetManager.EnqueueInput(input);
					return !input.IsEmpty;
				}
				return false;
			}
		}
		/// <summary>
		/// Applies the same filters as DoTarget without building anything, and returns true at the
		/// first targetor that could take the target.
		/// </summary>
		private bool CanTarget(ITarget target)
		{
			using (var targetors = TempList<PartUITargetor>.Alloc())
			{
				GetTargetors(targetors);
				if (targetors.Count > 0)
				{
					foreach (var targetor in targetors)
					{
						if (targetor.Rules.RequiresCommand && !targetor.Ship.Commands.CanExecuteCommandsFromLocalPlayer) continue;
						if (!targetor.IsOperational) continue;
						if (targetor.Part == target) continue;
						if (!_rules.AllowSameShipTarget && targetor.Ship == target.Ship) continue;
						return true;
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Gathers targetors the same way the button does: from selected parts, or from all
		/// selected ships when no part is selected. Results are appended to the caller's list.
		/// </summary>
		private void GetTargetors(List<PartUITargetor> uiTargetors)
		{
			if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					var targetor = PartUITargetor.GetOnPart(part, _rules.TargetorID);
					if (targetor != null) uiTargetors.Add(targetor);
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
					PartUITargetor.GetAllOnShip(ship, _rules.TargetorID, uiTargetors);
			}
		}

		/// <summary>
		/// Yields at most one of Ships and Parts, followed by ShipLocalPoint when that kind is
		/// allowed. With Ships and Parts, the select-parts modifier switches from Ships to Parts.
		/// With Parts and ShipLocalPoint, it yields Parts then the point without the modifier, and
		/// only the point with it. With all three and the modifier held, Parts is dropped.
		/// </summary>
		private IEnumerable<PartTargetorTypes> GetTargetorTypes()
		{
			bool allowShips = (_rules.TargetTypes & PartTargetorTypes.Ships) != 0;
			bool allowParts = (_rules.TargetTypes & PartTargetorTypes.Parts) != 0;
			bool allowLocal = (_rules.TargetTypes & PartTargetorTypes.ShipLocalPoint) != 0;
			{
				if (allowShips && (!allowParts || !Inputs.Game.SelectParts))
				{
					yield return PartTargetorTypes.Ships;
				}
				else if (allowParts && (!allowShips || Inputs.Game.SelectParts))
				{
					if (!allowLocal || (!allowShips && !Inputs.Game.SelectParts))
						yield return PartTargetorTypes.Parts;
				}
			}
			if (allowLocal)
			{
				yield return PartTargetorTypes.ShipLocalPoint;
			}
		}

		private bool ValidatePart(Part part)
		{
			// A null category list accepts every part. Otherwise the part needs at least one
			// category in common with the list.
			return _rules.TargetPartCategories == null || _rules.TargetPartCategories.Any(pc => part.Rules.TypeCategories.Contains(pc));
		}
	}

}
