/*
 * Drives the build-mode repair tool. Each frame it finds the repairable object under the cursor on
 * the selected ships, draws a highlight, status bars and the projected cost or blocking reason,
 * and on tool use turns the rebuild or repair into a networked ship-update input. Drawing and
 * input both locate the target through GetRepairableObjectUnderCursor and describe the change with
 * a pooled ShipUpdateInfo. ApplyRepairs checks affordability, possibly awaiting a debt
 * confirmation, before sending the update. While the tool is held, _repairedObjects and
 * _isRepairing make one drag either repair or cancel, each object at most once.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Build;

internal class RepairPartState : BaseBuildState
{
	/// <summary>
	/// Objects already handled during the current hold of the tool, so dragging back over one does
	/// not act on it again; cleared when the tool is released.
	/// </summary>
	private readonly HashSet<object> _repairedObjects = new HashSet<object>();

	/// <summary>
	/// Mode of the current drag: null before the first action, true after a repair was queued,
	/// false after a cancel was issued; the `!= false` checks block repairs after a cancel, and
	/// GetValueOrDefault blocks cancels after a repair.
	/// </summary>
	private bool? _isRepairing;

	/// <summary>
	/// Set while an insufficient-resources floating text is up and cleared by that text's callback,
	/// so only one is shown at a time.
	/// </summary>
	private bool _showingInsufficient;

	public RepairPartState(GameRoot game, IBuildModeProvider buildModeProvider)
		: base(game, buildModeProvider)
	{
	}

	protected override void DrawOverlayImpl()
	{
		GetRepairableObjectUnderCursor(out var destroyedPart, out var destroyedDoor, out var damagedPart);
		Ship ship = destroyedPart?.Ship ?? destroyedDoor?.Ship ?? damagedPart?.Ship;
		if (ship == null)
		{
			// Nothing repairable was found, but status bars are still drawn for a damaged part
			// under the cursor when exactly one ship is selected.
			damagedPart = Sim.PlayerInput.GetSingleSelectedShip(true)?.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc, PartRectType.Normal);
			if (damagedPart != null && damagedPart.Damage > 0)
			{
				Sim.Overlays.DrawStatusBarsFor(damagedPart);
			}
			return;
		}
		// Debt is possible only when the ship's construction mode is not Instant and the mode
		// allows repair debt for the local player; the negation is what DrawCostTextUnderCursor
		// receives.
		bool allowRepairDebt = Sim.Mode.GetConstructionMode(ship) != ConstructionMode.Instant && Sim.Mode.AllowRepairDebt(Game.LocalPlayerIndex);
		bool hiresAllowed;
		if (destroyedPart != null)
		{
			if (!ship.IsConstructionLegal)
			{
				return;
			}
			if (Settings.PartToolTips)
			{
				Game.Gui.SetGameObjectForToolTip(destroyedPart);
			}
			// The highlight is drawn in ship space, so the part's Rect can be used as is.
			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				Rules.RepairPartNineSlice.Draw(destroyedPart.Rect, Direction.Zero, Color.White);
			}
			// The ShipUpdateInfo only simulates the rebuild to obtain its cost or the reasons it
			// is blocked; nothing is sent from this method.
			ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(ship);
			try
			{
				// Rebuilding may hire crew only when the mode both repairs by hiring crew and
				// allows adding crew to this ship.
				hiresAllowed = Sim.Mode.RepairHiresCrew(ship) && Sim.Mode.AllowAddCrew(ship, true);
				shipUpdateInfo.TryRebuildPart(destroyedPart, Settings.RepairAutoDoors, hiresAllowed, out var reasons);
				// A blocked rebuild shows its reason text in place of a cost.
				if (TryGetInvalidReasonText(reasons, out var invalidReasonText))
				{
					DrawTextUnderCursor(invalidReasonText);
					return;
				}
				ShipCost totalPhysicalCost = shipUpdateInfo.GetTotalPhysicalCost(MPValueType.Displayed);
				try
				{
					DrawCostTextUnderCursor(totalPhysicalCost, ship, !allowRepairDebt);
					return;
				}
				finally
				{
					if (totalPhysicalCost != null)
					{
						((IDisposable)totalPhysicalCost).Dispose();
					}
				}
			}
			finally
			{
				if (shipUpdateInfo != null)
				{
					((IDisposable)shipUpdateInfo).Dispose();
				}
			}
		}
		if (destroyedDoor != null)
		{
			if (!ship.IsConstructionLegal)
			{
				return;
			}
			if (Settings.PartToolTips)
			{
				Game.Gui.SetGameObjectForToolTip(destroyedDoor);
			}
			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				// Doors have no Rect here, so one is built around the door's center using the size
				// for its orientation.
				Rect r = Rect.CenteredOn(destroyedDoor.Location.Center, destroyedDoor.Rules.GetDoorSize(destroyedDoor.Location.Orientation));
				Rules.RepairPartNineSlice.Draw(r, Direction.Zero, Color.White);
			}
			ShipUpdateInfo shipUpdateInfo2 = ShipUpdateInfo.Alloc(ship);
			try
			{
				shipUpdateInfo2.TryRebuildDoor(destroyedDoor, out var reasons2);
				if (TryGetInvalidReasonText(reasons2, out var invalidReasonText2))
				{
					DrawTextUnderCursor(invalidReasonText2);
					return;
				}
				ShipCost totalPhysicalCost2 = shipUpdateInfo2.GetTotalPhysicalCost(MPValueType.Displayed);
				try
				{
					DrawCostTextUnderCursor(totalPhysicalCost2, ship, !allowRepairDebt);
					return;
				}
				finally
				{
					if (totalPhysicalCost2 != null)
					{
						((IDisposable)totalPhysicalCost2).Dispose();
					}
				}
			}
			finally
			{
				if (shipUpdateInfo2 != null)
				{
					((IDisposable)shipUpdateInfo2).Dispose();
				}
			}
		}
		if (damagedPart == null)
		{
			return;
		}
		// The highlight needs legal construction, but status bars are drawn for the damaged part
		// either way.
		if (ship.IsConstructionLegal)
		{
			if (Settings.PartToolTips)
			{
				Game.Gui.SetGameObjectForToolTip(damagedPart);
			}
			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				Rules.RepairPartNineSlice.Draw(damagedPart.Rect, Direction.Zero, Color.White);
			}
		}
		Sim.Overlays.DrawStatusBarsFor(damagedPart);
		if (!ship.IsConstructionLegal)
		{
			return;
		}
		using ShipUpdateInfo shipUpdateInfo3 = ShipUpdateInfo.Alloc(ship);
		// Repairing a damaged part is not validated, so the cost text is always shown.
		shipUpdateInfo3.RepairPart(damagedPart);
		ShipCost totalPhysicalCost3 = shipUpdateInfo3.GetTotalPhysicalCost(MPValueType.Displayed);
		try
		{
			DrawCostTextUnderCursor(totalPhysicalCost3, ship, !allowRepairDebt);
		}
		finally
		{
			if (totalPhysicalCost3 != null)
			{
				((IDisposable)totalPhysicalCost3).Dispose();
			}
		}
	}

	protected override void InputImpl()
	{
		// The cursor is replaced on every input frame while this state is active.
		base.Game.Cursor = Rules.RepairCursor;
		if (Inputs.Game.UseTool)
		{
			GetRepairableObjectUnderCursor(out var destroyedPart, out var destroyedDoor, out var damagedPart);
			Ship ship = destroyedPart?.Ship ?? destroyedDoor?.Ship ?? damagedPart?.Ship;
			if (ship == null || !ship.IsConstructionLegal)
			{
				return;
			}
			if (destroyedPart != null)
			{
				// Add returns false for an object already handled this hold, so each object is
				// tried once per drag.
				if (_repairedObjects.Add(destroyedPart) && _isRepairing != false)
				{
					_isRepairing = true;
					using ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(ship);
					bool hiresAllowed = Sim.Mode.RepairHiresCrew(ship) && Sim.Mode.AllowAddCrew(ship, true);
					if (shipUpdateInfo.TryRebuildPart(destroyedPart, Settings.RepairAutoDoors, hiresAllowed, out _))
					{
						ApplyRepairs(shipUpdateInfo, destroyedPart.WorldCenter, defaultAllowPartial: false);
						return;
					}
					// Error feedback fires only on the initial press, not while dragging across
					// blocked parts.
					if (Inputs.Game.UseTool.WasPressed)
					{
						PlayErrorSound();
						base.Game.Gui.FlashProhibitingPart(destroyedPart, false);
					}
					// Removing the failed part lets a later frame of the same hold try it again.
					_repairedObjects.Remove(destroyedPart);
				}
			}
			else if (destroyedDoor != null)
			{
				if (_repairedObjects.Add(destroyedDoor) && _isRepairing != false)
				{
					_isRepairing = true;
					using ShipUpdateInfo shipUpdateInfo2 = ShipUpdateInfo.Alloc(ship);
					if (shipUpdateInfo2.TryRebuildDoor(destroyedDoor, out _))
					{
						ApplyRepairs(shipUpdateInfo2, destroyedDoor.WorldCenter, defaultAllowPartial: false);
						return;
					}
					if (Inputs.Game.UseTool.WasPressed)
					{
						PlayErrorSound();
						FlashProhibitingDoor(destroyedDoor);
					}
					_repairedObjects.Remove(destroyedDoor);
				}
			}
			else if (damagedPart != null && _repairedObjects.Add(damagedPart))
			{
				// A part without a queued repair is repaired, unless this drag has already
				// switched to cancelling.
				if (ship.OptionalConstructionManager?.IsRepairQueued(damagedPart) != true && _isRepairing != false)
				{
					_isRepairing = true;
					using (ShipUpdateInfo shipUpdateInfo3 = ShipUpdateInfo.Alloc(ship))
					{
						shipUpdateInfo3.RepairPart(damagedPart);
						ApplyRepairs(shipUpdateInfo3, damagedPart.WorldCenter, defaultAllowPartial: true);
						ConstructionManager optionalConstructionManager = ship.OptionalConstructionManager;
						if (optionalConstructionManager != null)
						{
							// Parts whose repairs are now queued count as handled, so dragging
							// onto them does not cancel them.
							_repairedObjects.AddRange(optionalConstructionManager.QueuedPartRepairs);
						}
					}
					return;
				}
				// The part's repair is already queued and this drag has not repaired anything, so
				// the drag switches to cancel mode.
				if (!_isRepairing.GetValueOrDefault())
				{
					_isRepairing = false;
					base.Game.NetManager.EnqueueInput(new MPCancelRepairInput(damagedPart));
					App.Audio.Play(in Rules.BlueprintDeleteSound, AudioGroups.Interface);
					// Every damaged repairable part is marked handled, so the rest of this hold
					// does nothing more to them.
					_repairedObjects.AddRange(ship.Parts.DamagedRepairableParts);
				}
			}
		}
		else
		{
			// Releasing the tool ends the drag and resets both trackers.
			_repairedObjects.Clear();
			_isRepairing = null;
		}
	}

	/// <summary>
	/// Being async void, this returns to its caller at the first await, and the callers' using
	/// blocks end then; Retain is taken so sui stays in use until this block finishes.
	/// </summary>
	private async void ApplyRepairs(ShipUpdateInfo sui, Vector2 worldCenter, bool defaultAllowPartial)
	{
		using (sui.Retain())
		{
			using ShipCost cost = sui.GetTotalPhysicalCost(MPValueType.Displayed);
			using TempList<ID<ResourceRules>> insufficientResources = TempList<ID<ResourceRules>>.Alloc();
			// Partial construction applies to damaged-part repairs, or when ConfirmPartialBuild is
			// held, and only if the mode allows insufficient resources. For example, rebuilding a
			// destroyed part without that input held requires full affordability.
			bool allowPartialConstruction = (defaultAllowPartial || (bool)Inputs.Design.ConfirmPartialBuild) && base.Sim.Mode.AllowInsufficientResources(sui.Ship);
			// Short-circuiting means the debt confirmation is awaited only when partial
			// construction is off and the cost is unaffordable; an accepted debt falls through to
			// the else branch and sends the update.
			if (!allowPartialConstruction && !cost.CanLocalPlayerAfford(sui.Ship, out var insufficientCredits, insufficientResources) && !(await Game.Gui.ValidateRepairDebt(cost, sui.Ship)))
			{
				PlayErrorSound();
				if (!_showingInsufficient)
				{
					_showingInsufficient = true;
					string insufficientText = ShipCost.GetInsufficientText(insufficientCredits, insufficientResources);
					Game.Gui.CreateFloatingText(insufficientText, base.Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor, 1f, null, 1f, show_above_others: false, delegate
					{
						_showingInsufficient = false;
					});
					// A credit shortfall flashes the money label; otherwise only the missing
					// resources flash.
					if (insufficientCredits)
					{
						base.Game.Gui.PlayerMoneyLabel.Flash(Game.Rules.GameGui.Build.ErrorFlashCount, Game.Rules.GameGui.Build.ErrorFlashInterval);
					}
					else
					{
						base.Game.Gui.PlayerResourcesDisplay.FlashResources(insufficientResources, Game.Rules.GameGui.Build.ErrorFlashCount, Game.Rules.GameGui.Build.ErrorFlashInterval);
					}
				}
			}
			else
			{
				// The update is flagged as repair-only or as construction according to the
				// contents of sui.
				UpdateShipFlags flags = UpdateShipFlags.DestroyBlocking | (sui.IsRepairOnly() ? UpdateShipFlags.IsRepairOnly : UpdateShipFlags.IsConstruction);
				if (allowPartialConstruction)
				{
					flags |= UpdateShipFlags.AllowPartialConstruction;
				}
				base.Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, flags, null));
				CreateFloatingCostText(cost, worldCenter);
				// CrewResources mode plays the interface blueprint sound instead of the repair
				// effect.
				if (base.Sim.Mode.GetConstructionMode(sui.Ship) == ConstructionMode.CrewResources)
				{
					App.Audio.Play(in Rules.BlueprintAddSound, AudioGroups.Interface);
				}
				else
				{
					App.Audio.Play(in Rules.RepairSound, AudioGroups.Effects);
				}
			}
		}
	}

	/// <summary>
	/// Selected ships are checked in order, and the first hit ends the search. RepairAutoDoors
	/// decides whether destroyed parts or destroyed doors are checked first.
	/// </summary>
	private void GetRepairableObjectUnderCursor(out DestroyedPart? destroyedPart, out DestroyedDoor? destroyedDoor, out Part? damagedPart)
	{
		destroyedPart = null;
		destroyedDoor = null;
		damagedPart = null;
		foreach (Ship selectedShip in Sim.PlayerInput.SelectedShips)
		{
			Vector2 point = selectedShip.TransformPointFromWorld(Sim.WorldMouseLoc);
			if (Settings.RepairAutoDoors)
			{
				destroyedPart = selectedShip.DestroyedParts.GetPartUnderShipPoint(point);
				if (destroyedPart != null)
				{
					break;
				}
				destroyedDoor = selectedShip.DestroyedDoors.GetDoorUnderShipPoint(point);
				if (destroyedDoor != null)
				{
					break;
				}
			}
			else
			{
				destroyedDoor = selectedShip.DestroyedDoors.GetDoorUnderShipPoint(point);
				if (destroyedDoor != null)
				{
					break;
				}
				destroyedPart = selectedShip.DestroyedParts.GetPartUnderShipPoint(point);
				if (destroyedPart != null)
				{
					break;
				}
			}
			// A live part counts as damaged only if it has damage, was not spawned from a
			// destroyed part, and has no queued construction or deconstruction.
			Part? optDamagedPart = selectedShip.Parts.GetPartUnderShipPoint(point);
			if (optDamagedPart != null && optDamagedPart.DamageFraction > 0f && !optDamagedPart.Flags.HasAny(PartFlags.SpawnedFromDestroyed) && selectedShip.OptionalConstructionManager?.GetQueuedConstruction(optDamagedPart) == null && selectedShip.OptionalConstructionManager?.IsDeconstructionQueued(optDamagedPart, true) != true)
			{
				damagedPart = optDamagedPart;
				break;
			}
		}
	}
}
