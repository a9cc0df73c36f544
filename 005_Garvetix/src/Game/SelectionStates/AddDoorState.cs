/*
 * Lets the player place doors on the blueprint of the single selected ship, showing a preview each
 * frame and committing the doors on interaction. DrawOverlay and Input follow the same path: find
 * the blueprint door slot under the mouse, add its mirror image when mirror mode gives a distinct
 * slot, and test the batch with ShipUpdateInfo.TryAddBlueprintDoors. In erase cursor mode, both
 * drawing and input go to an internal RemovePartState. A set of already placed locations stops one
 * held interaction from placing the same door twice.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Doors;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Timing;
using Garvetix.Input;

namespace Garvetix.Game.SelectionStates
{
	internal class AddDoorState : BaseBuildState
	{
		/// <summary>
		/// Locations placed during the current held interaction; Input checks it before each
		/// attempt and empties it whenever ExecuteInteraction returns false.
		/// </summary>
		private readonly HashSet<DoorLocation> _addedDoors = new HashSet<DoorLocation>();
		private readonly DoorRules _door;
		private readonly RemovePartState _removePartState;
		/// <summary>
		/// The time elapsed since this value drives the colour pulse in DrawValidDoorLocations.
		/// </summary>
		private Time _timeSelected;

		public AddDoorState(GameRoot game, IBuildModeProvider buildModeProvider, DoorRules door) : base(game, buildModeProvider)
		{
			if (door == null)
			{
				throw new ArgumentNullException("door");
			}
			_door = door;
			_removePartState = new RemovePartState(game, buildModeProvider);
		}

		public override void OnSelected()
		{
			_timeSelected = App.Clock.Time;
			// DrawOverlay clears the selection once interiors are hidden, so turning them on here
			// keeps the state selected.
			Game.Gui.ShipGui.ShowShipInteriors = true;
		}

		public override void DrawOverlay()
		{
			if (!Game.Gui.ShipGui.ShowShipInteriors)
			{
				Game.Gui.StateSelectionManager.ClearSelected();
				return;
			}
			if (Inputs.Design.EraseCursorMode)
			{
				_removePartState.DrawOverlay();
				return;
			}
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip == null || singleSelectedShip.Rules != _door.ShipRules)
			{
				return;
			}
			DrawValidDoorLocations(singleSelectedShip);
			DoorLocation? blueprintDoorLocation = GetBlueprintDoorLocation(singleSelectedShip, Sim.WorldMouseLoc);
			if (blueprintDoorLocation.HasValue)
			{
				bool isMirroredLoc = TryGetMirroredDoorLocation(singleSelectedShip, blueprintDoorLocation.Value, out DoorLocation doorLocation);
				using (App.Graphics.PushTransformMultiply(singleSelectedShip.WorldTransform))
				{
					using (ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(singleSelectedShip))
					{
						using (TempList<DoorInfo> tempList = TempList<DoorInfo>.Alloc())
						{
							tempList.Add(new DoorInfo(_door, blueprintDoorLocation.Value));
							if (isMirroredLoc) {
								tempList.Add(new DoorInfo(_door, doorLocation));
							}
							// Input uses the same arguments, so the valid or invalid preview
							// matches what a click would commit.
							bool nondestructive = !IsEditingBlueprints;
							if (shipUpdateInfo.TryAddBlueprintDoors(tempList, nondestructive, Settings.BuildAllowOverwrite, false))
							{
								_door.DrawBlueprint(blueprintDoorLocation.Value.Center, 0f, blueprintDoorLocation.Value.Orientation, Color.White, true);
								if (isMirroredLoc) {
									_door.DrawBlueprint(doorLocation.Center, 0f, doorLocation.Orientation, Color.White, true);
								}
								// On success the cost comes from the pending update; on failure
								// the door's base cost is shown instead.
								DrawCostTextUnderCursor(GetCost(shipUpdateInfo));
							}
							else {
								_door.DrawBlueprint(blueprintDoorLocation.Value.Center, 0f, blueprintDoorLocation.Value.Orientation, Color.White, false);
								if (isMirroredLoc) {
									_door.DrawBlueprint(doorLocation.Center, 0f, doorLocation.Orientation, Color.White, false);
								}
								DrawCostTextUnderCursor(_door.Cost);
							}
						}
					}
				}
			}
			else {
				// No slot lies under the cursor, so an invalid ghost is drawn at the raw mouse
				// position; the ship is known to be non-null here from the earlier check.
				_door.DrawBlueprint(Sim.WorldMouseLoc, 0f, DoorOrientation.Vertical, Color.White, false);
				if (Settings.BuildMirrorMode) {
					// find where the cursor position would be, were it to be mirrored
					Vector2D mouseMirrored = singleSelectedShip.TransformPointFromWorld(Sim.WorldMouseLoc);
					// The blueprint's bounding rect is used, falling back to the rules' MaxBorders
					// when the blueprint has no bounds.
					float centerX = ((Rect)(singleSelectedShip.BlueprintParts.BoundingRect ?? singleSelectedShip.Rules.MaxBorders)).Center.X;
					// Reflects across the vertical centre line, for example centre 10 and local x
					// 13 gives 10 + -(3) = 7.
					mouseMirrored = new Vector2D(centerX + -(mouseMirrored.X - centerX), mouseMirrored.Y);
					Vector2D mouseMirroredWorld = singleSelectedShip.TransformPointToWorld(mouseMirrored);

					_door.DrawBlueprint(mouseMirroredWorld, 0f, DoorOrientation.Vertical, Color.White, false);
				}
				DrawCostTextUnderCursor(_door.Cost);
			}
		}

		public override void Input()
		{
			if (!ExecuteInteraction.Invoke())
			{
				_addedDoors.Clear();
			}
			if (Inputs.Design.EraseCursorMode)
			{
				_removePartState.Input();
				return;
			}
			// Called on every input frame outside erase mode, so the remove state is released as
			// soon as erasing stops.
			_removePartState.OnDeselected();
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip == null || singleSelectedShip.Rules != _door.ShipRules)
			{
				return;
			}
			if (ExecuteInteraction.Invoke())
			{
				using (ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(singleSelectedShip))
				{
					DoorLocation? blueprintDoorLocation = GetBlueprintDoorLocation(singleSelectedShip, Sim.WorldMouseLoc);
					// Skips a slot already placed during this hold, so dragging over it again adds
					// nothing.
					if (blueprintDoorLocation.HasValue && !_addedDoors.Contains(blueprintDoorLocation.Value))
					{
						using (TempList<DoorInfo> tempList = TempList<DoorInfo>.Alloc())
						{
							tempList.Add(new DoorInfo(_door, blueprintDoorLocation.Value));
							if (TryGetMirroredDoorLocation(singleSelectedShip, blueprintDoorLocation.Value, out DoorLocation mirroredDoorLocation)) {
								tempList.Add(new DoorInfo(_door, mirroredDoorLocation));
							}

							bool nondestructive = !IsEditingBlueprints;
							if (shipUpdateInfo.TryAddBlueprintDoors(tempList, nondestructive, Settings.BuildAllowOverwrite, false))
							{
								var worldPos = singleSelectedShip.TransformPointToWorld(blueprintDoorLocation.Value.Center);
								// The original and the mirrored location are recorded only when
								// the update is actually applied.
								if (TryApplyUpdate(shipUpdateInfo, worldPos)) {
									foreach (DoorInfo d in tempList)
									{
										_addedDoors.Add(d.Location);
									}
								}
							}
							else if (_addedDoors.Count == 0)
							{
								// Sounds only if nothing has been placed in this hold yet, so
								// dragging onto invalid slots after a success stays quiet.
								PlayErrorSound();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true only in mirror mode and only when the flipped slot differs, so a slot on
		/// the mirror axis is never added twice.
		/// </summary>
		private static bool TryGetMirroredDoorLocation(Ship ship, DoorLocation doorLoc, out DoorLocation mirrored) {
			if (Settings.BuildMirrorMode) {
				mirrored = doorLoc.FlipX(ship.Rules, ship.BlueprintParts.BoundingRect);
				if (mirrored != doorLoc) {
					return true;
				}
			}
			mirrored = default;
			return false;
		}

		private void DrawValidDoorLocations(Ship ship)
		{
			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				foreach (DoorLocation doorLocation in ship.BlueprintDoors.GetAllValidDoorLocations())
				{
					// Each legal slot waves between two colours over LegalDoorLocationInterval,
					// timed from when the state was selected.
					Color color = Color.Lerp(Rules.LegalDoorLocationColor1, Rules.LegalDoorLocationColor2,
						Mathx.Wave((float)(App.Clock.Time - _timeSelected), (float)Rules.LegalDoorLocationInterval));
					ship.Rules.DefaultDoor.DrawBlueprint(doorLocation.Center, 0f, doorLocation.Orientation, color, true);
				}
			}
		}
	}
}
