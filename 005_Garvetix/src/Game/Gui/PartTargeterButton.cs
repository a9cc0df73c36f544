/*
 * Provides two command-card buttons for ship parts. PartSwitchedToggleButton changes mode on click
 * and restyles its four nine-slice state visuals from the switch widget rules chosen by its style.
 * PartTargeterButton exposes a nested TargeterState as its selection state. While that state is
 * active, it draws tentative target markers and lines, and it turns clicks on ships, parts or
 * ship-local points into one MPEnqueueTargetsInput sent through the net manager. The button and
 * the state gather targeters the same way: from the selected parts if any are selected, otherwise
 * from every selected ship. Before each input pass, the button decides whether to show itself,
 * whether to accept input and whether its hotkey fires a click.
 */
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;

namespace Garvetix.Game.Gui
{
	internal class PartSwitchedToggleButton : BasePartToggleButton
	{
		public PartSwitchedToggleButton(BaseCommandCard commandCard, PartToggleGuiRules rules)
			: base(commandCard, rules, ShipGui.SHIP_POPOUT_BUTTON)
		{
			Clicked += OnClicked;
			// Styles the button for its starting Mode at construction, so the visuals match before
			// any click.
			OnModeChanged();
		}

		private void OnClicked(object? sender, System.EventArgs e)
		{
			CycleMode();
		}

		protected override void OnModeChanged()
		{
			// The active flags are recorded before copying settings and restored at the end, so
			// restyling keeps whichever state visual is currently showing.
			bool normalActive = StateNormalNineSlice.SelfActive;
			bool hoverActive = StateHighlightedNineSlice.SelfActive;
			bool pressedActive = StatePressedNineSlice.SelfActive;
			bool disabledActive = StateDisabledNineSlice.SelfActive;
			ToggledImageButton widgetRules;
			switch (Rules.Style)
			{
				case PartToggleGuiStyle.Switch:
					widgetRules = WidgetRules.Instance.SwitchButton;
                    break;
				case PartToggleGuiStyle.OffAlertSwitch:
					widgetRules = WidgetRules.Instance.OffAlertSwitchButton;
                    break;
				default:
					// Only the two switch styles have widget rules here, so any other style throws
					// when the mode is applied, including from the constructor.
					throw new System.ArgumentOutOfRangeException();
			}
			// Mode 0 uses the plain visuals and every nonzero mode uses the Selected variants, so
			// for example modes 1 and 2 look the same.
			if (Mode == 0)
			{
				StateNormalNineSlice.CopySettingsFrom(widgetRules.StateNormalNineSlice);
				StateHighlightedNineSlice.CopySettingsFrom(widgetRules.StateHighlightedNineSlice);
				StatePressedNineSlice.CopySettingsFrom(widgetRules.StatePressedNineSlice);
				StateDisabledNineSlice.CopySettingsFrom(widgetRules.StateDisabledNineSlice);
			}
			else
			{
				StateNormalNineSlice.CopySettingsFrom(widgetRules.StateNormalSelectedNineSlice);
				StateHighlightedNineSlice.CopySettingsFrom(widgetRules.StateHighlightedSelectedNineSlice);
				StatePressedNineSlice.CopySettingsFrom(widgetRules.StatePressedSelectedNineSlice);
				StateDisabledNineSlice.CopySettingsFrom(widgetRules.StateDisabledSelectedNineSlice);
			}
			StateNormalNineSlice.SelfActive = normalActive;
			StateHighlightedNineSlice.SelfActive = hoverActive;
			StatePressedNineSlice.SelfActive = pressedActive;
			StateDisabledNineSlice.SelfActive = disabledActive;
		}
	}

	internal class PartTargeterButton : ImageListItem
	{
		/// <summary>
		/// Each draw and input method walks the types from GetTargeterTypes in order and stops at
		/// the first one that reports it handled the frame.
		/// </summary>
		private class TargeterState : BaseSelectionState
		{
			private readonly PartTargeterGuiRules _rules;

			public override bool DisableMiniviewClickToFocus => true;

			public TargeterState(GameRoot game, PartTargeterGuiRules rules)
				: base(game)
			{
				_rules = rules;
			}

			public override void DrawUnderlay()
			{
				// Only ship targets have an underlay; part and ship-local-point targeting draw
				// nothing here.
				foreach (PartTargeterTypes type in GetTargeterTypes())
				{
					bool handled = false;
					if (type == PartTargeterTypes.Ships)
					{
						handled = DrawShipTargetUnderlays(false);
					}
					if (handled)
					{
                        break;
                    }
				}
			}

			public override void DrawOverlay()
			{
				foreach (PartTargeterTypes type in GetTargeterTypes())
				{
					bool handled = false;
					switch (type)
					{
						case PartTargeterTypes.Ships:
							handled = DrawShipTargetOverlays(false);
							// The object cursor replaces the cursor set in Input only while a
							// targetable ship is hovered.
							if (handled && _rules.TargetObjectCursor is not null)
							{
								Game.Cursor = _rules.TargetObjectCursor;
							}
							break;
						case PartTargeterTypes.Parts:
							handled = DrawPartTargetOverlays(false);
							if (handled && _rules.TargetObjectCursor is not null)
							{
								Game.Cursor = _rules.TargetObjectCursor;
							}
							break;
						case PartTargeterTypes.ShipLocalPoint:
							handled = DrawShipLocalPointOverlays(false);
							break;
					}
					if (handled)
					{
						break;
					}
				}
			}

			public override void DrawMiniviewOverlay()
			{
				foreach (PartTargeterTypes type in GetTargeterTypes())
				{
					bool handled = false;
					switch (type)
					{
						case PartTargeterTypes.Ships:
							// The non-short-circuit operator draws both the circle and the lines
							// for the miniview's tracked ship, which stands in for the hovered
							// ship in the miniview.
							handled = DrawShipTargetUnderlays(true) | DrawShipTargetOverlays(true);
							if (handled && _rules.TargetObjectCursor is not null)
							{
								Game.Cursor = _rules.TargetObjectCursor;
							}
							break;
						case PartTargeterTypes.Parts:
							handled = DrawPartTargetOverlays(true);
							if (handled && _rules.TargetObjectCursor is not null)
							{
								Game.Cursor = _rules.TargetObjectCursor;
							}
							break;
						case PartTargeterTypes.ShipLocalPoint:
							handled = DrawShipLocalPointOverlays(true);
							break;
					}
					if (handled)
					{
						break;
					}
				}
			}

			public override void Input()
			{
				// The default targeting cursor is set first, and the draw methods may replace it
				// with TargetObjectCursor when a targetable object is hovered.
				if (_rules.Cursor is not null)
				{
					Game.Cursor = _rules.Cursor;
				}
				foreach (PartTargeterTypes type in GetTargeterTypes())
				{
					bool handled = false;
					switch (type)
					{
						case PartTargeterTypes.Ships:
							handled = InputShipTargets(false);
							break;
						case PartTargeterTypes.Parts:
							handled = InputPartTargets(false);
							break;
						case PartTargeterTypes.ShipLocalPoint:
							handled = InputShipLocalPoint(false);
							break;
					}
					if (handled)
					{
						break;
					}
				}
			}

			public override void InputMiniview()
			{
				if (_rules.Cursor is not null)
				{
					Game.Cursor = _rules.Cursor;
				}
				foreach (PartTargeterTypes type in GetTargeterTypes())
				{
					bool handled = false;
					switch (type)
					{
						case PartTargeterTypes.Ships:
							handled = InputShipTargets(true);
							break;
						case PartTargeterTypes.Parts:
							handled = InputPartTargets(true);
							break;
						case PartTargeterTypes.ShipLocalPoint:
							handled = InputShipLocalPoint(true);
							break;
					}
					if (handled)
					{
						break;
					}
				}
			}

			private bool DrawShipTargetUnderlays(bool miniview)
			{
				// The main view prefers the ship under the cursor and falls back to the ship whose
				// mouse-over indicator is hovered.
				var target = (miniview ? Game.Gui.Miniview.TrackedShip : Sim.PlayerInput.GetShipUnderCursor() ?? Game.Gui.GetMouseOverIndicatorShip());
				if (target is not null && CanTarget(target))
				{
					// An override circle is drawn with a white tint so it keeps its own colors;
					// the default circle is tinted with the current enemy color.
					var tint = (_rules.OverrideTentativeTargetCircle is null ? Settings.GetCurrentEnemyColor() : Color.White);
					var circle = _rules.OverrideTentativeTargetCircle ?? GameApp.Rules.Commands.WeaponTarget.TentativeTargetCircle;
					float worldRadius = target.GetWorldBoundingRadius(0.5f);
					float camScale = (miniview ? Game.Gui.Miniview.CameraScale.Value : Sim.Camera.UniformScale);
					CircleRendererCache.Draw(circle, target.WorldCenter, worldRadius, camScale, tint);
					return true;
				}
				return false;
			}

			private bool DrawShipTargetOverlays(bool miniview)
			{
				var target = (miniview ? Game.Gui.Miniview.TrackedShip : Sim.PlayerInput.GetShipUnderCursor() ?? Game.Gui.GetMouseOverIndicatorShip());
				if (target is not null && CanTarget(target))
				{
					DrawTargetLines(target.WorldCenter, miniview, false);
					return true;
				}
				return false;
			}

			private bool DrawPartTargetOverlays(bool miniview)
			{
				var part = (miniview ? Game.Gui.Miniview.GetPartUnderCursor() : Sim.PlayerInput.GetPartUnderCursor());
				// A part must pass the category filter and must have at least one targeter able to
				// aim at it.
				if (part is not null && ValidatePart(part) && CanTarget(part))
				{
					DrawTargetLines(part.WorldCenter, miniview, false);
					// The marker is sized to the part's world size and drawn with the ship's
					// rotation and scale.
					var nineSliceRect = Rect.CenteredOn(part.WorldCenter, part.WorldSize);
					if (_rules.OverrideTentativeTargetNineSlice is null)
					{
						GameApp.Rules.Commands.WeaponTarget.TentativeTargetNineSlice.Draw(nineSliceRect, part.Ship.Rotation, Settings.GetCurrentEnemyColor(), part.Ship.UniformScale);
					}
					else
					{
						_rules.OverrideTentativeTargetNineSlice.Draw(nineSliceRect, part.Ship.Rotation, Color.White, part.Ship.UniformScale);
					}
					Sim.Overlays.DrawStatusBarsFor(part, false, true, null);
					if (Settings.PartToolTips)
					{
						Game.Gui.SetGameObjectForToolTip(part);
					}
					return true;
				}
				return false;
			}

			private bool DrawShipLocalPointOverlays(bool miniview)
			{
				var mouseWorldLoc = (miniview ? Game.Gui.Miniview.WorldMouseLoc : Sim.WorldMouseLoc);
				// Always reports handled, because any cursor position is a valid local point; each
				// targeter snaps its own line end.
				DrawTargetLines(mouseWorldLoc, miniview, true);
				return true;
			}

			private void DrawTargetLines(Vector2 worldTargetLoc, bool miniview, bool snap)
			{
				if (_rules.TentativeTargetLine is not null)
				{
					// The line draw receives the square root of the camera scale, so a camera
					// scale of 4 passes 2.
					float camScale = (miniview ? Game.Gui.Miniview.CameraScale.Value : Sim.Camera.WorldUniformScale);
					using var targeters = TempList<PartUITargeter>.Alloc();
					GetTargeters(targeters);
					foreach (var targeter in targeters)
					{
						Vector2 target;
						if (snap)
						{
							// Snapping is done in each targeter's ship space, so each targeter can
							// snap to angles relative to its own part, and line ends can differ
							// per targeter.
							Vector2 shipLoc = targeter.Ship.TransformPointFromWorld(worldTargetLoc);
							SnapShipLocalTarget(ref shipLoc, targeter);
							target = targeter.Ship.TransformPointToWorld(shipLoc);
						}
						else
						{
							target = worldTargetLoc;
						}
						// One line is drawn for each weapon in the targeter's rules, starting at
						// that weapon's world location.
						foreach (var weaponComponentRules in targeter.Rules.Weapons)
						{
							var weapon = targeter.Part.GetComponent<Weapon>(weaponComponentRules);
							_rules.TentativeTargetLine.Draw(weapon.WorldLocation, target, Settings.GetCurrentEnemyColor(), Mathx.Pow(camScale, 0.5f), 0f, true, true, true);
						}
					}
				}
			}

			private bool InputShipTargets(bool miniview)
			{
				if (Inputs.General.UIEitherClick.WasReleased)
				{
					var target = (miniview ? Game.Gui.Miniview.TrackedShip : Sim.PlayerInput.GetShipUnderCursor() ?? Game.Gui.GetMouseOverIndicatorShip());
					if (target is not null)
					{
						// Append is allowed only when the rules permit it and the append-selection
						// input is held; the flag is passed on to the queued input.
						bool append = _rules.AllowAppend && Inputs.Game.AppendSelection;
						if (DoTarget(target, append))
						{
							// A successful order clears the GUI's selected state, which ends
							// targeting; a click that produces no order leaves the state selected.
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
					var part = (miniview ? Game.Gui.Miniview.GetPartUnderCursor() : Sim.PlayerInput.GetPartUnderCursor());
					bool append = _rules.AllowAppend && Inputs.Game.AppendSelection;
					// ValidatePart runs first, so parts outside the category filter never produce
					// an order.
					if (part is not null && ValidatePart(part) && DoTarget(part, append))
					{
						Game.Gui.StateSelectionManager.ClearSelected();
						return true;
					}
				}
				return false;
			}

			private bool InputShipLocalPoint(bool miniview)
			{
				if (Inputs.General.UIEitherClick.WasReleased)
				{
					bool append = _rules.AllowAppend && Inputs.Game.AppendSelection;
					// The target is built per targeter, so each one gets a point snapped in its
					// own ship's space, stored as a ShipRelativeTarget on that targeter's part.
					if (DoTarget(targeter =>
					{
						var mouseWorldLoc = (miniview ? Game.Gui.Miniview.WorldMouseLoc : Sim.WorldMouseLoc);
						var shipLoc = targeter.Ship.TransformPointFromWorld(mouseWorldLoc);
						SnapShipLocalTarget(ref shipLoc, targeter);
						return new ShipRelativeTarget(targeter.Part, shipLoc);
					}, append))
					{
						Game.Gui.StateSelectionManager.ClearSelected();
						return true;
					}
				}
				return false;
			}

			private void SnapShipLocalTarget(ref Vector2 shipLoc, PartUITargeter targeter)
			{
				// No snapping when no angles are configured, or while the select-parts input is
				// held, which lets the point follow the cursor freely.
				if (_rules.SnapToAngles is null || _rules.SnapToAngles.Length == 0 || Inputs.Game.SelectParts)
				{
					return;
				}
				// The first weapon's ship-space position is the origin of every snap ray, so the
				// targeter's Weapons list must not be empty.
				var firstWeapon = targeter.Part.GetComponent<Weapon>(targeter.Rules.Weapons[0]);
				Vector2 weaponShipLocation = firstWeapon.ShipLocation;
				Direction snapAngle = default;
				float minDist = float.MaxValue;
				foreach (var snapToAngle in _rules.SnapToAngles)
				{
					// Snap angles are offsets from the part's facing; for example, an offset of 0
					// on a part facing 90 gives a ray at 90.
					Direction curSnapAngle = snapToAngle + (float)targeter.Part.Direction;
					Ray ray = new(weaponShipLocation, curSnapAngle);
					float dist = ray.DistanceTo(shipLoc);
					if (dist < minDist)
					{
						snapAngle = curSnapAngle;
						minDist = dist;
					}
				}
				// The point moves onto the nearest ray only when it lies within
				// SnapToAngleDistance of it; otherwise the point is left as it is.
				if (minDist <= _rules.SnapToAngleDistance)
				{
					Ray snappedRay = new(weaponShipLocation, snapAngle);
					shipLoc = snappedRay.FindClosestPoint(shipLoc);
				}
			}

			private bool DoTarget(ITarget target, bool append)
			{
				// Wraps a fixed target in a function that ignores the targeter.
				return DoTarget(_ => target, append);
			}

			private bool DoTarget(System.Func<PartUITargeter, ITarget> getTarget, bool append)
			{
				using var uiTargeters = TempList<PartUITargeter>.Alloc();
				GetTargeters(uiTargeters);
				if (uiTargeters.Count > 0)
				{
					// One input collects every weapon of every eligible targeter, so a single
					// click sends one networked order.
					var input = new MPEnqueueTargetsInput(append, replaceSuspended: true);
					foreach (var uiTargeter in uiTargeters)
					{
						// A targeter is skipped if it needs command rights the local player lacks
						// or if it is not operational.
						if (uiTargeter.Rules.RequiresCommand && !uiTargeter.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
						{
							continue;
						}
						if (!uiTargeter.IsOperational)
						{
							continue;
						}
						var target = getTarget(uiTargeter);
						// A target missing from the sim or destroyed is skipped, and a part never
						// targets itself.
						if (!target.ExistsInSim(Sim, evenIfDestroyed: false) || uiTargeter.Part == target)
						{
							continue;
						}
						if (!_rules.AllowSameShipTarget && uiTargeter.Ship == target.Ship)
						{
							continue;
						}
						foreach (var weaponComponentRules in uiTargeter.Rules.Weapons)
						{
							Weapon weapon = uiTargeter.Part.GetComponent<Weapon>(weaponComponentRules);
							// Each weapon gets a fresh local target ID from its own ship's weapon
							// set.
							WeaponTarget weaponTarget = new(weapon, target, weapon.Ship.Weapons.AllocLocalTargetID());
							input.Targets.Add((weapon, weaponTarget));
						}
					}
					Game.NetManager.EnqueueInput(input);
					// The input is enqueued even when no weapon qualified; the method returns true
					// only if at least one weapon was added.
					return !input.IsEmpty;
				}
				return false;
			}

			private bool CanTarget(ITarget target)
			{
				// Applies the same filters as DoTarget without building orders, and returns true
				// at the first eligible targeter.
				if (!target.ExistsInSim(Sim, false))
				{
					return false;
				}
				using var uiTargeters = TempList<PartUITargeter>.Alloc();
				GetTargeters(uiTargeters);
				if (uiTargeters.Count > 0)
				{
					foreach (var uiTargeter in uiTargeters)
					{
						if (uiTargeter.Rules.RequiresCommand && !uiTargeter.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
						{
							continue;
						}
						if (!uiTargeter.IsOperational || uiTargeter.Part == target)
						{
							continue;
						}
						if (!_rules.AllowSameShipTarget && uiTargeter.Ship == target.Ship)
						{
							continue;
						}
						return true;
					}
					return false;
				}
				return false;
			}

			private void GetTargeters(List<PartUITargeter> uiTargeters)
			{
				// Selected parts take priority: while any part is selected, selected ships are
				// ignored, and parts without a targeter of this ID add nothing.
				if (Sim.PlayerInput.SelectedParts.Count > 0)
				{
					foreach (var part in Sim.PlayerInput.SelectedParts)
					{
						PartUITargeter uiTargeter = PartUITargeter.GetOnPart(part, _rules.TargeterID);
						if (uiTargeter is not null)
						{
							uiTargeters.Add(uiTargeter);
						}
					}
				}
				else
				{
					foreach (var ship in Sim.PlayerInput.SelectedShips)
					{
						// GetAllOnShip appends every matching targeter on the ship to the shared
						// list.
						PartUITargeter.GetAllOnShip(ship, _rules.TargeterID, uiTargeters);
					}
				}
			}

			private IEnumerable<PartTargeterTypes> GetTargeterTypes()
			{
				bool handleShips = (_rules.TargetTypes & PartTargeterTypes.Ships) != 0;
				bool handleParts = (_rules.TargetTypes & PartTargeterTypes.Parts) != 0;
				bool allowLocal = (_rules.TargetTypes & PartTargeterTypes.ShipLocalPoint) != 0;
				// At most one of Ships or Parts is yielded, and ShipLocalPoint always comes last.
				// With Ships and Parts set, Ships is yielded unless select-parts is held, in which
				// case Parts is yielded. With Parts and ShipLocalPoint set, holding select-parts
				// drops Parts and leaves only the local point. With all three set, holding
				// select-parts also leaves only the local point.
				if (handleShips && !(handleParts && Inputs.Game.SelectParts))
				{
					yield return PartTargeterTypes.Ships;
				}
				else if (handleParts && !(handleShips && !Inputs.Game.SelectParts) && !(allowLocal && (handleShips || Inputs.Game.SelectParts)))
				{
					yield return PartTargeterTypes.Parts;
				}
				if (allowLocal)
				{
					yield return PartTargeterTypes.ShipLocalPoint;
				}
			}

			private bool ValidatePart(Part part)
			{
				// A null category list accepts every part; otherwise at least one of the part's
				// type categories must be in the list.
				return _rules.TargetPartCategories is null || _rules.TargetPartCategories.Any(part.Rules.TypeCategories.Contains);
			}
		}

		public GameRoot Game { get; }

		public Garvetix.Simulation.SimRoot Sim => Game.Sim;

		public PartTargeterGuiRules Rules { get; }

		/// <summary>
		/// Built once in the constructor from the same rules as the button.
		/// </summary>
		public ISelectionState SelectionState { get; }

		public PartTargeterButton(BaseCommandCard commandCard, PartTargeterGuiRules rules)
			: base(rules.ButtonSprite, ShipGui.SHIP_COMMAND_SELECTABLE)
		{
			if (commandCard is null) throw new System.ArgumentNullException(nameof(commandCard));
			if (rules is null) throw new System.ArgumentNullException(nameof(rules));
			Game = commandCard.Game;
			Rules = rules;
			TextProvider = rules.ButtonTextKey;
			StateNormalTextRenderer.XmlFormatting = true;
			StateHighlightedTextRenderer.XmlFormatting = true;
			StatePressedTextRenderer.XmlFormatting = true;
			StateDisabledTextRenderer.XmlFormatting = true;
			SelectedTextRenderer.XmlFormatting = true;
			ToolTips.TextProvider = rules.ButtonToolTipKey;
			UserData = rules.SortOrder;
			// Deselects the button when it is deactivated, which happens once OnUpdatingUIState
			// hides it.
			SelectionController.DeselectWhenDeactivated = true;
			SelectionController.EnableDeselect = true;
			ClickController.HotkeyMode = Halfling.Gui.Components.Input.ClickMode.EnabledOnly;
			SelectionState = new TargeterState(Game, rules);
			// Runs before input while the command card is active, so visibility and the hotkey are
			// refreshed before clicks are processed.
			commandCard.BeforeInputWhileActive(OnUpdatingUIState);
		}

		private void OnUpdatingUIState(object? sender, System.EventArgs e)
		{
			bool canDoAnyCommand = false;
			bool canDoAnyInput = false;
			using var uiTargeters = TempList<PartUITargeter>.Alloc();
            // Gathers targeters as TargeterState.GetTargeters does: the selected parts first,
            // otherwise all targeters on the selected ships.
            if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					var uiTargeter = PartUITargeter.GetOnPart(part, Rules.TargeterID);
					if (uiTargeter is not null)
					{
						uiTargeters.Add(uiTargeter);
					}
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
				{
					PartUITargeter.GetAllOnShip(ship, Rules.TargeterID, uiTargeters);
				}
			}
			foreach (var uiTargeter in uiTargeters)
			{
				// canDoAnyCommand becomes true for any targeter on a locally commandable ship,
				// even one that is not operational. canDoAnyInput also needs the targeter to be
				// operational and, if it RequiresCommand, able to take commands; the loop stops at
				// the first such targeter.
				if (uiTargeter.Ship.Commands.IsCommandableByLocalPlayer)
				{
					canDoAnyCommand = true;
                    if (uiTargeter.IsOperational)
                    {
                        if (!uiTargeter.Rules.RequiresCommand || uiTargeter.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                        {
                            canDoAnyInput = true;
                            break;
                        }
                    }
                }
			}
			// The hotkey invokes a click only when the button would accept input.
			if (canDoAnyCommand && canDoAnyInput && Inputs.GetPartTargeterHotkey(Rules).WasPressed)
			{
				ClickController.InvokeClicked();
			}
			// With no commandable targeter, the button is hidden. If targeters are commandable but
			// none is usable, it stays visible with input off.
			SelfActive = canDoAnyCommand;
			SelfInputActive = canDoAnyInput;
		}
	}
}
