/*
 * Previews placing one part type on the single selected ship under the cursor and adds it when the
 * player interacts. Drawing and input both turn the cursor into a part location, using the
 * rotation and a selection-to-part offset. Both then call TryGetShipUpdateInfo, which keeps one
 * pooled ShipUpdateInfo keyed by ship, location, rotation, flood flag and mirror mode, so repeated
 * queries with the same inputs reuse it. Mirror mode adds an X-mirrored copy and fill mode adds
 * matching neighbouring cells. While erase mode is held, drawing and input go to an inner
 * RemovePartState.
 */
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Doors;
using Garvetix.Ships.Parts.Flight;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garvetix.Game.SelectionStates
{
    class AddPartState : BaseBuildState
	{
		/// <summary>
		/// Rects of parts added during the current held interaction. Input clears the set when
		/// ExecuteInteraction returns false, so a drag never places a part overlapping one it has
		/// already placed.
		/// </summary>
		readonly HashSet<IntRect> _addedParts = new HashSet<IntRect>();
		readonly RemovePartState _removePartState;
		/// <summary>
		/// Added to the ship-local cursor position before it is snapped to a part location.
		/// </summary>
		readonly Vector2D _mouseLocOffset;
		readonly ImageButton _rotateLeftBtn, _rotateRightBtn;

		/// <summary>
		/// Quarter turns in the range 0..3, wrapped by the rotate buttons. It is used as 0 whenever
		/// the part is not rotateable.
		/// </summary>
		int _partRotation;

		/// <summary>
		/// Cached update result and its validity and reasons, valid only for the key stored in
		/// _cachedSuiLoc, _cachedSuiRot, _cachedSuiFlood and _cachedSuiMirror plus the ship it was
		/// allocated for.
		/// </summary>
		ShipUpdateInfo _cachedSui;
		InvalidReasons _cachedReasons;
		bool _cachedSuiValid;
		IntVector2D _cachedSuiLoc;
		int _cachedSuiRot;
		bool _cachedSuiFlood;
		bool _cachedSuiMirror;

		/// <summary>
		/// First FtlDriveRules component of the part, or null. _pendingFtlDrives is allocated only
		/// when this is non-null, so PendingFtlDrives returns null for other parts.
		/// </summary>
		readonly FtlDriveRules _ftlDrive;
		readonly List<PendingFtlDrive> _pendingFtlDrives;

		public PartRules Part { get; }

		/// <summary>
		/// Builds one line per category of the part that has a finite limit on the ship. A category
		/// at or over its limit is wrapped in bad tags, so a limit of 4 with 4 parts gives a bad
		/// "4/4" line. Returns null with no single selected ship, and an empty string when every
		/// category is unlimited.
		/// </summary>
		public override string HudInfo
		{
			get
			{
                var ship = Sim.PlayerInput.GetSingleSelectedShip();
				if (ship == null)
					return null;
                // The pooled builder is returned when the using block ends, so the string must be
                // produced inside it.
                using (var tempSb = TempStringBuilder.Alloc())
                {
                    StringBuilder sb = tempSb;
                    foreach (var cat in Part.TypeCategories)
                    {
                        int limit = Part.ShipRules.GetCategoryMax(cat);
                        if (limit == int.MaxValue)
                            continue;

                        if (sb.Length != 0)
                            sb.AppendLine();
                        int partCount = ship.BlueprintParts.GetPartsInCategory(cat).Count;
                        if (partCount < limit)
                        {
                            sb.Append($"{Part.ShipRules.GetCategoryPluralNoun(cat)}: <b>{partCount}/{limit}</b>");
                        }
                        else
                        {
                            sb.Append($"<bad>{Part.ShipRules.GetCategoryPluralNoun(cat)}: <b>{partCount}/{limit}</b></bad>");
                        }
                    }
                    return sb.ToString();
                }
			}
		}

		public override List<PendingFtlDrive> PendingFtlDrives
		{
			get { return _pendingFtlDrives; }
		}

		public AddPartState(GameRoot game, IBuildModeProvider buildModeProvider, PartRules part, int rotation = 0, Vector2D mouseLocOffset = default)
			: base(game, buildModeProvider)
		{
			if (part == null) throw new ArgumentNullException(nameof(part));

			Part = part;
			_removePartState = new RemovePartState(game, buildModeProvider);
			_partRotation = rotation;
			_mouseLocOffset = mouseLocOffset;
			_ftlDrive = part.Components.Values.OfType<FtlDriveRules>().FirstOrDefault();
			if (_ftlDrive != null)
				_pendingFtlDrives = new List<PendingFtlDrive>();

			_rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite, WidgetRules.Instance.HudImageButton);
			_rotateLeftBtn.Size = new IntVector2D(50, 50);
			_rotateLeftBtn.ToolTips.TextProvider = Localization.Strings.KeyString("BuildBox/RotateLeftTip");
			_rotateLeftBtn.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("BuildBox/CantRotateTip");
			_rotateLeftBtn.Hotkey = Garvetix.Input.Inputs.Design.RotateLeft;
			// Rotating left from 0 wraps to 3.
			_rotateLeftBtn.Clicked += (a, b) =>
			{
				if (_partRotation > 0)
				{
					_partRotation--;
				}
				else
				{
					_partRotation = 3;
				}
			};

			_rotateRightBtn = new ImageButton(Rules.RotateRightSprite, WidgetRules.Instance.HudImageButton);
			_rotateRightBtn.Size = new IntVector2D(50, 50);
			_rotateRightBtn.ToolTips.TextProvider = Localization.Strings.KeyString("BuildBox/RotateRightTip");
			_rotateRightBtn.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("BuildBox/CantRotateTip");
			_rotateRightBtn.Hotkey = Garvetix.Input.Inputs.Design.RotateRight;
			// Rotating right from 3 wraps to 0.
			_rotateRightBtn.Clicked += (a, b) =>
			{
				if (_partRotation < 3)
				{
					_partRotation++;
				}
				else
				{
					_partRotation = 0;
				}
			};
		}

		public override void OnDeselected()
		{
			base.OnDeselected();
			// Returns the pooled update info, so a later selection starts without a stale cache.
			ClearCachedSui();
		}

		public override void GetContextButtons(List<Widget> btns)
		{
			base.GetContextButtons(btns);

			if (Part.IsRotateable)
			{
				btns.Add(_rotateLeftBtn);
				btns.Add(_rotateRightBtn);
			}
		}

		public override void DrawUnderlay()
		{
			// In erase mode the remove state's underlay is drawn instead; otherwise this state
			// draws no underlay.
			if (Garvetix.Input.Inputs.Design.EraseCursorMode)
			{
				_removePartState.DrawUnderlay();
				return;
			}
		}

		public override void DrawOverlay()
		{
			if (Garvetix.Input.Inputs.Design.EraseCursorMode)
			{
				_removePartState.DrawOverlay();
				return;
			}

			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();

			// Nothing is previewed unless the ship's rules match the rules the part belongs to.
			if (ship == null || ship.Rules != Part.ShipRules)
				return;

			int partRot = Part.IsRotateable ? _partRotation : 0;
			float rot = partRot * AngleU.Deg90ToRad;
			IntVector2D partSelectionSize = Part.GetSelectionSize(partRot);
			// GetPartLoc snaps the cursor using the selection size, and this delta moves that
			// snapped origin to the part rect's origin at the same rotation. For example, a
			// selection rect at (-1,0) and a part rect at (0,0) give a delta of (1,0).
			IntVector2D selectionSizeDelta = Part.GetRect(IntVector2D.Zero, partRot).Location - Part.GetSelectionRect(IntVector2D.Zero, partRot).Location;

			// Everything inside is drawn in ship-local coordinates, which is why the cursor is
			// converted into ship space and the door drawing gets a zero location and rotation.
			using (Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				Vector2D cursorLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc) + _mouseLocOffset;

				IntVector2D partLoc = GetPartLoc(cursorLoc, partSelectionSize) + selectionSizeDelta;

				var isMirrored = TryGetMirroredPart(ship, partLoc, partRot, out var mirrored);

				DrawProhibitedZones(Part, partLoc, partRot);
				if (isMirrored)
					DrawProhibitedZones(mirrored.Rules, mirrored.Location, mirrored.Rotation);

				// Valid placements show the blueprint, the planned automatic doors and the cost of
				// the whole update. Invalid ones show the blueprint in its invalid style and the
				// reason text, or the part's own cost when no reason text is available.
				if (TryGetShipUpdateInfo(ship, partLoc, partRot, ShouldFloodFill(), out var sui, out var reasons))
				{
					Part.DrawBlueprint((Vector2D)partLoc, rot, partRot, true, true, (loc, prt) => ship.BlueprintParts[loc + partLoc, prt]);

					if (isMirrored)
					{
						mirrored.Rules.DrawBlueprint((Vector2D)mirrored.Location, mirrored.Rotation * AngleU.Deg90ToRad, mirrored.Rotation, true, true, (loc, prt) => ship.BlueprintParts[loc + partLoc, prt]);
					}

                    IEnumerable<DoorLocation> autoDoors = sui.BlueprintDoorsToAdd.Select(dai => dai.Location);

					DrawDoorLocations(sui, Vector2D.Zero, Direction.Zero, ship, autoDoors, partLoc, partRot, isMirrored, mirrored, false);

					DrawCostTextUnderCursor(GetCost(sui));
				}
				else
				{
					Part.DrawBlueprint((Vector2D)partLoc, rot, partRot, false, true, (loc, prt) => ship.BlueprintParts[loc + partLoc, prt]);

					if (isMirrored)
					{
						mirrored.Rules.DrawBlueprint((Vector2D)mirrored.Location, mirrored.Rotation * AngleU.Deg90ToRad, mirrored.Rotation, false, true, (loc, prt) => ship.BlueprintParts[loc + partLoc, prt]);
					}

					// No automatic doors are passed for an invalid placement, so only the
					// hypothetical door locations are drawn, all in the invalid-cursor colour.
					DrawDoorLocations(sui, Vector2D.Zero, Direction.Zero, ship, null, partLoc, partRot, isMirrored, mirrored, true);

					if (TryGetInvalidReasonText(reasons, out string invalidString))
					{
						DrawTextUnderCursor(invalidString);
					}
					else
					{
						DrawCostTextUnderCursor(Part.Cost);
					}
				}

				if (_ftlDrive != null)
				{
					// Refilled on every draw so that it follows the current cursor location and
					// rotation.
					_pendingFtlDrives.Clear();

					var pending = new PendingFtlDrive { Rules = _ftlDrive, Location = Part.TransformPointToShip(_ftlDrive.GetTotalLocation(Part), partLoc, partRot), PartRect = Part.GetRect(partLoc, partRot) };
					_pendingFtlDrives.Add(pending);

					if (isMirrored)
					{
						pending.Location = mirrored.Rules.TransformPointToShip(_ftlDrive.GetTotalLocation(mirrored.Rules), mirrored.Location, mirrored.Rotation);
						pending.PartRect = mirrored.Rules.GetRect(mirrored.Location, mirrored.Rotation);

						_pendingFtlDrives.Add(pending);
					}
				}
			}
		}

		public override void Input()
		{
			if (Garvetix.Input.Inputs.Design.EraseCursorMode)
			{
				_removePartState.Input();
				return;
			}

			// Outside erase mode the remove state is reset so that it keeps nothing from an
			// earlier erase.
			_removePartState.OnDeselected();

			// Releasing the interaction ends the drag, so the next press may place over cells
			// added before.
			if (!ExecuteInteraction())
			{
				_addedParts.Clear();
			}

			int partRot = Part.IsRotateable ? _partRotation : 0;
			IntVector2D partSelectionSize = Part.GetSelectionSize(partRot);
			IntVector2D selectionSizeDelta = Part.GetRect(IntVector2D.Zero, partRot).Location - Part.GetSelectionRect(IntVector2D.Zero, partRot).Location;

			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();

			if (ship == null || ship.Rules != Part.ShipRules)
				return;

			if (ExecuteInteraction())
			{
				Vector2D cursorLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc) + _mouseLocOffset;
				IntVector2D partLoc = GetPartLoc(cursorLoc, partSelectionSize) + selectionSizeDelta;
				var rect = Part.GetRect(partLoc, partRot);

				// Skips a placement that would overlap any part already added during this drag.
				if (!_addedParts.Any(r => r.IntersectsWith(rect)))
				{
					// Passing clearCached forces a fresh computation against the ship's current
					// blueprint before the update is applied.
					if (TryGetShipUpdateInfo(ship, partLoc, partRot, ShouldFloodFill(), out var sui, out _, true))
					{
						if (TryApplyUpdate(sui, ship.TransformPointToWorld(((Rect)rect).Center)))
						{
							_addedParts.Add(rect);
						}

						// The cache is dropped after any attempt, because the ship may have
						// changed and the next query must recompute.
						_cachedSui = null;
						return;
					}
				}

				// Flash the part causing the invalidity
				if (_addedParts.Count == 0)
				{
					// Only when nothing has been placed during this drag, so dragging across
					// blocked cells after successful placements stays silent.
					PlayErrorSound();
					FlashProhibitingParts(ship, new PartInfo(Part, partLoc, partRot));

					if (TryGetMirroredPart(ship, partLoc, partRot, out var mi))
						FlashProhibitingParts(ship, mi);
				}
			}
		}

		/// <summary>
		/// Flashes three kinds of blocker. First, parts whose prohibition covers this part's
		/// physical cells, which are also shown as occupied. Second, parts physically inside cells
		/// this part prohibits. Third, parts in this part's normal rect. When overwrite is on,
		/// parts physically overlapping this one are skipped because they would be replaced, and a
		/// normal-rect part is shown as occupied only if it does not overlap physically.
		/// </summary>
		void FlashProhibitingParts(Ship ship, PartInfo pi)
		{
			foreach (var loc in pi.Rules.GetPhysicalRect(pi.Location, pi.Rotation))
			{
				foreach (var part in ship.BlueprintParts.GetPartsCausingProhibition(loc))
				{
					FlashProhibitingPart(part, showOccupied: true);
				}
			}

			foreach (var loc in pi.Rules.GetProhibitedCells(pi.Location, pi.Rotation))
			{
				var part = ship.BlueprintParts[loc, PartRectType.Physical];

				if (part != null)
				{
					FlashProhibitingPart(part);
				}
			}

			var physRect = pi.Rules.GetPhysicalRect(pi.Location, pi.Rotation);

			foreach (var loc in pi.Rules.GetRect(pi.Location, pi.Rotation))
			{
				var part = ship.BlueprintParts[loc, PartRectType.Normal];

				if (part != null)
				{
					if (Settings.BuildAllowOverwrite && part.PhysicalRect.IntersectsWith(physRect))
						continue;

					FlashProhibitingPart(part, showOccupied: !part.PhysicalRect.IntersectsWith(physRect));
				}
			}
		}

		/// <summary>
		/// Draws the automatic doors from the update in white, or in the invalid colour. For walled
		/// parts and walled mirrored copies it then draws the hypothetical door locations not
		/// already among them: walled-only locations in the valid colour, then all locations in the
		/// invalid colour.
		/// </summary>
		void DrawDoorLocations(
			ShipUpdateInfo sui,
			Vector2D shipLoc,
			Direction shipRot,
			Ship ship,
			IEnumerable<DoorLocation> autoDoors,
			IntVector2D partLoc,
			int partRot,
			bool mirror,
			PartInfo mirrored,
			bool isCursorInvalid)
		{
			// Every preview door is drawn with the ship's default door rules.
			DoorRules doorRules = Part.ShipRules.DefaultDoor;

			// Draw door locations
			if (autoDoors == null)
				autoDoors = Enumerable.Empty<DoorLocation>();
			foreach (var doorLoc in autoDoors)
			{
				doorRules.DrawBlueprint(shipLoc + doorLoc.Center, (float)shipRot, doorLoc.Orientation, isCursorInvalid ? Rules.AutoDoorInvalidCursorColor : Halfling.Graphics.Color.White, true);
			}

			if (Part.IsWalled)
			{
				foreach (var doorLoc in sui.GetHypotheticalBlueprintDoorLocations(Part, partLoc, partRot, walledOnly: true).Where(dl => !autoDoors.Contains(dl)))
				{
					doorRules.DrawBlueprint(shipLoc + doorLoc.Center, (float)shipRot, doorLoc.Orientation, isCursorInvalid ? Rules.AutoDoorInvalidCursorColor : Rules.AutoDoorValidColor, true);
				}

				foreach (var doorLoc in sui.GetHypotheticalBlueprintDoorLocations(Part, partLoc, partRot).Where(dl => !autoDoors.Contains(dl)))
				{
					doorRules.DrawBlueprint(shipLoc + doorLoc.Center, (float)shipRot, doorLoc.Orientation, isCursorInvalid ? Rules.AutoDoorInvalidCursorColor : Rules.AutoDoorInvalidColor, true);
				}
			}

			if (mirror)
			{
				if (mirrored.Rules.IsWalled)
				{
					foreach (var doorLoc in sui.GetHypotheticalBlueprintDoorLocations(mirrored.Rules, mirrored.Location, mirrored.Rotation, walledOnly: true).Where(dl => !autoDoors.Contains(dl)))
					{
						doorRules.DrawBlueprint(shipLoc + doorLoc.Center, (float)shipRot, doorLoc.Orientation, isCursorInvalid ? Rules.AutoDoorInvalidCursorColor : Rules.AutoDoorValidColor, true);
					}

					foreach (var doorLoc in sui.GetHypotheticalBlueprintDoorLocations(mirrored.Rules, mirrored.Location, mirrored.Rotation).Where(dl => !autoDoors.Contains(dl)))
					{
						doorRules.DrawBlueprint(shipLoc + doorLoc.Center, (float)shipRot, doorLoc.Orientation, isCursorInvalid ? Rules.AutoDoorInvalidCursorColor : Rules.AutoDoorInvalidColor, true);
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds the cache when forced, or when the ship, location, rotation, flood flag or
		/// mirror setting changes, or when the no-auto-doors key changes state this frame.
		/// Otherwise it returns the cached result. Checks run only outside blueprint editing.
		/// Overwrite is allowed by the setting or by flood fill. Holding the no-auto-doors key
		/// inverts the auto-door setting, so with the setting on and the key held, no automatic
		/// doors are added.
		/// </summary>
		bool TryGetShipUpdateInfo(Ship ship, IntVector2D partLoc, int partRot, bool floodFill, out ShipUpdateInfo sui, out InvalidReasons reasons, bool clearCached = false)
		{
			if (clearCached ||
					_cachedSui?.Ship != ship ||
					_cachedSuiLoc != partLoc ||
					_cachedSuiRot != partRot ||
					_cachedSuiFlood != floodFill ||
					_cachedSuiMirror != Settings.BuildMirrorMode ||
					Garvetix.Input.Inputs.Design.NoAutoDoors.WasPressed ||
					Garvetix.Input.Inputs.Design.NoAutoDoors.WasReleased)
			{
				ClearCachedSui();

				_cachedSuiLoc = partLoc;
				_cachedSuiRot = partRot;
				_cachedSuiFlood = floodFill;
				_cachedSuiMirror = Settings.BuildMirrorMode;

				_cachedSui = ShipUpdateInfo.Alloc(ship);

				bool isMirrored = TryGetMirroredPart(ship, partLoc, partRot, out var miPart);

				using (TempList<PartInfo> parts = TempList<PartInfo>.Alloc())
				{
					var newPart = new PartInfo(Part, partLoc, partRot);
					parts.Add(newPart);

					if (isMirrored)
					{
						parts.Add(miPart);
					}

					if (floodFill)
					{
						var floodCells = GetFloodFillCells(ship, partLoc, isMirrored ? miPart.Location : (IntVector2D?)null);

						foreach (var cell in floodCells)
						{
							parts.Add(new PartInfo(Part, cell, partRot));
						}
					}

					_cachedSuiValid = _cachedSui.TryAddBlueprintParts(parts,
						performChecks: !IsEditingBlueprints,
						Settings.BuildAllowOverwrite | floodFill,
						Settings.BuildAutoDoors != Garvetix.Input.Inputs.Design.NoAutoDoors,
						hireCrew: Settings.AutoHireCrew,
						out _cachedReasons);
				}

				// Set to invalid if there is nowhere for crew to go
				if (Settings.BuildEnforceCrewAccess &&
						Settings.BuildAutoDoors != Garvetix.Input.Inputs.Design.NoAutoDoors &&
						_cachedSuiValid &&
						!IsEditingBlueprints &&
						PartWantsDoors(Part))
				{
					// A ship with no part wanting doors yet cannot fail this check, so the first
					// such part can always be placed.
					if (ship.BlueprintParts.Any(bp => PartWantsDoors(bp.Rules)))
					{
						if (!WillHaveDoorFor(_cachedSui, Part, partLoc, partRot) ||
								(isMirrored && !WillHaveDoorFor(_cachedSui, miPart.Rules, miPart.Location, miPart.Rotation)))
						{
							_cachedSuiValid = false;
							_cachedReasons |= InvalidReasons.NoCrewAccess;
						}
					}
				}
			}

			sui = _cachedSui;
			reasons = _cachedReasons;
			return _cachedSuiValid;
		}

		/// <summary>
		/// Mirrors the part across the X axis of the blueprint's bounding rect. A mirror that
		/// overlaps the original, as for a part on the centre line, is treated as having no mirror.
		/// </summary>
		bool TryGetMirroredPart(Ship ship, IntVector2D partLoc, int partRot, out PartInfo mirrored)
		{
			if (Settings.BuildMirrorMode)
			{
                var newPart = new PartInfo(Part, partLoc, partRot);
                mirrored = newPart.MirrorX(ship.BlueprintParts.BoundingRect);

				if (!newPart.Rect.IntersectsWith(mirrored.Rect))
					return true;
			}

			mirrored = default;
			return false;
		}

		static bool PartWantsDoors(PartRules part)
		{
			// A null list of allowed door locations means no restriction. An empty list, or
			// NoAutoDoors, means the part wants no doors.
			return !part.NoAutoDoors && (part.AllowedDoorLocations == null || part.AllowedDoorLocations.Length > 0);
		}

		/// <summary>
		/// For each allowed door location, returns true if the location already has a door or will
		/// get one, or if the cell outside the door holds an existing or planned part that this
		/// part is not walled against. Returns false when the part has no allowed locations.
		/// </summary>
		static bool WillHaveDoorFor(ShipUpdateInfo sui, PartRules part, IntVector2D partLoc, int partRot)
		{
			var partRect = part.GetRect(partLoc, partRot);

			foreach (var dl in part.GetAllowedDoorLocations(partLoc, partRot))
			{
				// Check existing door.
				if (sui.Ship.BlueprintDoors.HasDoorAt(dl))
					return true;

				// Check added doors.
				if (sui.BlueprintDoorsToAdd.Any(di => di.Location == dl))
					return true;

				// Check outside cell.
				var outsideCell = dl.IdentifyOutsideCell(partRect);
				var normalFloor = sui.Ship.BlueprintParts[outsideCell, PartRectType.Normal];

				if (normalFloor != null && !part.IsWalledAgainst(normalFloor.Rules))
					return true;

				// Fallback: Check additional parts to add.
				foreach (var piToAdd in sui.BlueprintPartsToAdd.Where(pi => pi.Rect.Contains(outsideCell)))
				{
					if (!part.IsWalledAgainst(piToAdd.Rules))
						return true;
				}
			}

			return false;
		}

		void ClearCachedSui()
		{
			_cachedSui?.Release();
			_cachedSui = null;
		}

		bool ShouldFloodFill()
		{
			// Fill applies only in fill mode while editing blueprints, and only to 1x1 parts whose
			// allowed contiguity is exactly sides.
			return Garvetix.Input.Inputs.Design.FillPartsMode &&
				IsEditingBlueprints && 
				Part.Size == IntVector2D.One &&
				Part.AllowedContiguity == AdjacencyFlags.Sides;
		}

		/// <summary>
		/// Breadth-first search from the start cell, and from the mirrored start cell if given. It
		/// yields side-adjacent cells inside the ship's maximum borders whose normal-rect part has
		/// the same rules as the start cell, where null matches empty cells. Start cells are marked
		/// but never yielded, because the caller adds them itself. For example, starting in an
		/// empty 3x1 strip yields the other two cells.
		/// </summary>
		static IEnumerable<IntVector2D> GetFloodFillCells(Ship ship, IntVector2D startCell, IntVector2D? mirroredStartCell)
		{
			PartRules startCellRules = ship.BlueprintParts[startCell, PartRectType.Normal]?.Rules;

			Queue<IntVector2D> cellsToProcess = new Queue<IntVector2D>();
			HashSet<IntVector2D> markedCells = new HashSet<IntVector2D>();

			cellsToProcess.Enqueue(startCell);
			markedCells.Add(startCell);

			if (mirroredStartCell.HasValue)
			{
				cellsToProcess.Enqueue(mirroredStartCell.Value);
				markedCells.Add(mirroredStartCell.Value);
			}

			while (cellsToProcess.Count > 0)
			{
				IntVector2D curCell = cellsToProcess.Dequeue();

				foreach (var adjCell in new IntRect(curCell, IntVector2D.One).GetAdjacentCells(AdjacencyFlags.Sides))
				{
					if (ship.BlueprintParts[adjCell, PartRectType.Normal]?.Rules == startCellRules &&
					    ship.Rules.MaxBorders.Contains(adjCell))
					{
						// HashSet.Add returns false for cells already marked, so each cell is
						// yielded and queued at most once.
						if (markedCells.Add(adjCell))
						{
							yield return adjCell;

							cellsToProcess.Enqueue(adjCell);
						}
					}
				}
			}
		}
	}
}
