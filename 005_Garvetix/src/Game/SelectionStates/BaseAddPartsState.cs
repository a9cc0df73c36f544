/*
 * Previews and places ship parts in build mode. Refresh asks the subclass, through
 * UpdateAddedParts, which parts and doors sit under the cursor. It mirrors them across the ship's
 * build centerlines and builds a ShipUpdateInfo that adds them, along with crew paths, buff areas
 * and pending FTL drives. DrawOverlayImpl refreshes without forcing and draws the result.
 * InputImpl refreshes with force on a click and applies the update. The pooled collections are
 * allocated lazily in Refresh and returned in OnDeselected, and virtual hooks at the end let
 * subclasses change how clicks, mirroring and the costlier previews behave.
 */
using System.Text;
using Garvetix.Data;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Ftl;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Pooling;
using Settings = Garvetix.Settings;

namespace Garvetix.Game.SelectionStates
{
	internal abstract partial class BaseAddPartsState : BaseBuildState
	{
		/// <summary>
		/// Parts the subclass placed, before mirroring, each paired with its metadata (which may be
		/// null).
		/// </summary>
		TempHashSet<(PartInfo PartInfo, PartMetadata Metadata)> _unmirroredParts;
		TempHashSet<DoorInfo> _unmirroredDoors;
		/// <summary>
		/// Every part to place, mirrored copies included, mapped to its metadata; rebuilt on each
		/// Refresh.
		/// </summary>
		TempDictionary<PartInfo, PartMetadata> _parts;
		TempHashSet<DoorInfo> _doors;
		/// <summary>
		/// The update built from the current preview; the old one is released before each rebuild
		/// and on deselect.
		/// </summary>
		ShipUpdateInfo _sui;
		/// <summary>
		/// Maps each cell of every part the update adds to that part; where parts share a cell, the
		/// last one written wins.
		/// </summary>
		TempDictionary<IntVector2, PartInfo> _suiPartsByCell;
		/// <summary>
		/// Entry 0 is the bounding rect of the unmirrored parts and doors, followed by the bounds
		/// of each mirrored copy that was accepted; InputImpl uses the centre of entry 0 as the
		/// world point of the update.
		/// </summary>
		TempList<IntRect> _bounds;
		/// <summary>
		/// The three buff lists below are drawn only when the build is valid, buffs are shown, and
		/// the list is not null.
		/// </summary>
		List<(BlueprintPart Part, BuffType Type, float Strength)> _buffReceivers;
		List<(PartInfo Part, BasePartBuffProviderRules Rules)> _buffProviders;
		List<BlueprintPartBuffProvider> _receivedBuffProviders;
		List<(BuffType Type, IntRect Location, float Strength)> _receivedBuffIcons;
		/// <summary>
		/// Crew paths per placed part; null whenever they were not computed on the last Refresh.
		/// </summary>
		Dictionary<PartInfo, List<(List<IntVector2> Path, CappedLine Line)>> _crewPaths;
		StringBuilder _extraCursorText;
		bool _valid;
		InvalidReasons _invalidReasons;
		/// <summary>
		/// Set on selection and after a successful placement, so the next Refresh rebuilds even if
		/// the cursor has not moved.
		/// </summary>
		bool _forceRefresh;
		/// <summary>
		/// Mirror axis and no-auto-doors state from the previous Refresh; a change in either forces
		/// a rebuild.
		/// </summary>
		MirrorAxis _prevMirror;
		bool _prevNoAutoDoors;
		/// <summary>
		/// Rects placed during the current hold of the tool button, cleared once it is up, so a
		/// drag does not place over its own earlier placements.
		/// </summary>
		TempHashSet<IntRect> _partsAddedThisClick;
		TempList<PendingFtlDrive> _pendingFtlDrives;
		/// <summary>
		/// True while a press that this state handled is still held, so hold and release frames
		/// only continue a press that began here.
		/// </summary>
		protected bool _isPressed;
		/// <summary>
		/// Fills the sets with what is under the cursor and returns whether that placement is
		/// valid; force asks for a rebuild even when nothing has moved.
		/// </summary>
		protected abstract bool UpdateAddedParts(Ship ship, Vector2 shipMouseLoc, HashSet<(PartInfo Part, PartMetadata Metadata)> parts, HashSet<DoorInfo> doors, bool force, out string cursorText);
		public override List<PendingFtlDrive> PendingFtlDrives => _pendingFtlDrives;

		protected BaseAddPartsState(GameRoot game, IBuildModeProvider buildModeProvider)
			: base(game, buildModeProvider) { }

		/// <summary>
		/// Allocates nothing; the next Refresh allocates its collections and rebuilds because of
		/// the flag.
		/// </summary>
		public sealed override void OnSelected()
		{
			_forceRefresh = true;
		}

		/// <summary>
		/// Pooled collections are disposed and nulled so Refresh allocates fresh ones; the plain
		/// lists and the StringBuilder are kept.
		/// </summary>
		public sealed override void OnDeselected()
		{
			_unmirroredParts?.Dispose();
			_unmirroredParts = null;
			_unmirroredDoors?.Dispose();
			_unmirroredDoors = null;
			_parts?.Dispose();
			_parts = null;
			_doors?.Dispose();
			_doors = null;
			_sui?.Release();
			_sui = null;
			_suiPartsByCell?.Dispose();
			_suiPartsByCell = null;
			_bounds?.Dispose();
			_bounds = null;
			_partsAddedThisClick?.Dispose();
			_partsAddedThisClick = null;
			_pendingFtlDrives?.Dispose();
			_pendingFtlDrives = null;
			_isPressed = false;
		}

		/// <summary>
		/// Grows bounds to cover every preview rect, so parts placed outside the ship are still
		/// counted. The copy is needed because BoundRects takes its arguments by ref, and a foreach
		/// variable cannot be passed by ref.
		/// </summary>
		public override void ExtendShipBounds(ref IntRect bounds)
		{
			if (_bounds != null)
				foreach (IntRect r in _bounds)
				{
					IntRect copy = r;
					bounds = IntRect.BoundRects(ref bounds, ref copy);
				}
		}

		protected override void DrawOverlayImpl()
		{
			// No editable ship selected means nothing is drawn.
			if (!Refresh(out Ship ship, false, out string cursorText)) return;
			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				// Stuff that goes before parts
				foreach (PartInfo part in _parts.Keys)
					DrawProhibitedZones(part.Rules, part.Location, part.Rotation);

				if (_buffProviders != null && ShowBuffs())
				foreach ((PartInfo part, BasePartBuffProviderRules rules) in _buffProviders)
					DrawBuffProviderArea(part, rules);

				// New parts
				foreach (PartInfo pi in _sui.BlueprintPartsToAdd)
				{
					// Parts being placed are skipped here and drawn in the preview pass below,
					// where the part itself is returned as the lookup result.
					if (_parts.ContainsKey(pi)) continue;
					// Rotation counts quarter turns, e.g. 3 becomes 3π/2 radians.
					float rot = pi.Rotation * (MathF.PI / 2);
					pi.Rules.DrawBlueprint(pi.Location, rot, pi.Rotation, _valid, true,
						(_, _) => null,
						id => GetToggleMode(ship, pi, id)
					);
				}

				// Replaced/removed parts
				if (Settings.ShowAutoRemovedParts)
				{
					foreach (PartInfo pi in _sui.BlueprintPartsToRemove)
						DrawRemovePartXRect(pi.Rect);
					foreach (DoorInfo di in _sui.BlueprintDoorsToRemove)
						DrawRemovePartXRect(Rect.CenteredOn(di.Location.Center, di.Rules.GetDoorSize(di.Location.Orientation)));
				}

				// Preview
				foreach (PartInfo pi in _parts.Keys)
				{
					float rot = pi.Rotation * (MathF.PI / 2);
					pi.Rules.DrawBlueprint(pi.Location, rot, pi.Rotation, _valid, true,
						(_, _) => pi,
						id => GetToggleMode(ship, pi, id)
					);
				}

				foreach (DoorInfo di in _doors)
					di.Rules.DrawBlueprint(di.Location.Center, 0, di.Location.Orientation, Color.White, _valid);
				// Doors the update adds beyond the placed ones are shown only for a valid build.
				if (_valid)
					foreach (DoorInfo di in _sui.BlueprintDoorsToAdd)
						if (!_doors.Contains(di))
							di.Rules.DrawBlueprint(di.Location.Center, 0, di.Location.Orientation, Color.White, true);

				// Automatic doors the placed walled parts would create. The pass with true draws
				// first, so a location produced by both passes, or by two neighbouring parts, is
				// drawn once in the first colour. Locations the update already adds are excluded.
				if (!SuppressExpensiveAlgorithms())
				{
					using var drawn = TempHashSet<DoorLocation>.Alloc();
					foreach (PartInfo pi in _parts.Keys)
						if (pi.Rules.IsWalled)
						{
							foreach (DoorLocation dl in _sui.GetHypotheticalBlueprintDoorLocations(pi.Rules, pi.Location, pi.Rotation, true).Where(dl => _sui.BlueprintDoorsToAdd.All(di => di.Location != dl)))
							{
								if (!drawn.Contains(dl))
								{
									drawn.Add(dl);
									Color color = _valid ? Rules.AutoDoorValidColor : Rules.AutoDoorInvalidCursorColor;
									ship.Rules.DefaultDoor.DrawBlueprint(dl.Center, 0, dl.Orientation, color, true);
								}
							}
							foreach (DoorLocation dl in _sui.GetHypotheticalBlueprintDoorLocations(pi.Rules, pi.Location, pi.Rotation, false).Where(dl => _sui.BlueprintDoorsToAdd.All(di => di.Location != dl)))
								if (!drawn.Contains(dl))
								{
									drawn.Add(dl);
									Color color = _valid ? Rules.AutoDoorInvalidColor : Rules.AutoDoorInvalidCursorColor;
									ship.Rules.DefaultDoor.DrawBlueprint(dl.Center, 0, dl.Orientation, color, true);
								}
						}
				}

				// Crew paths and buffs are shown only for a valid build, since Refresh computes
				// paths only then.
				if (_valid && ShowCrewPaths() && _crewPaths != null)
				foreach (var paths in _crewPaths.Values)
					DrawCrewPaths(paths);
				// Buffs
				if (_valid && ShowBuffs())
				{
					if (_buffReceivers != null) foreach ((BlueprintPart part, BuffType type, float strength) in _buffReceivers)
						DrawBuffIcon(ship, type, part.PhysicalRect, strength);
					if (_receivedBuffProviders != null) foreach (BlueprintPartBuffProvider bpbp in _receivedBuffProviders)
						DrawRect(bpbp.Part.PhysicalRect, bpbp.Rules.BuffType.RectBorderColor, bpbp.Rules.BuffType.RectFillColor);
					if (_receivedBuffIcons != null) foreach ((BuffType type, IntRect location, float strength) in _receivedBuffIcons)
						DrawBuffIcon(ship, type, location, strength);
				}
				// Cost
				if (_valid)
					DrawCostTextUnderCursor(GetCost(_sui), cursorText);
				else if (TryGetInvalidReasonText(_invalidReasons, out string invalidReason))
				{
					// The invalid reason comes first, followed by any cursor text on its own line.
					if (!string.IsNullOrEmpty(cursorText))
						invalidReason += $"\n{cursorText}";
					DrawTextUnderCursor(invalidReason);
				}
				else
					DrawCostTextUnderCursor(
						_parts.Keys.Sum(pi => pi.Rules.Cost) +
						_doors.Sum(di => di.Rules.Cost),
						cursorText);
			}
		}

		/// <summary>
		/// A part being placed takes its toggle from its metadata, falling back to the component's
		/// default; any other part uses the ship's state through the base method.
		/// </summary>
		int GetToggleMode(Ship ship, PartInfo part, ID<PartToggleGuiRules> id)
		{
			if (_parts.TryGetValue(part, out var metadata))
			{
				if (metadata?.UIToggles != null && metadata.UIToggles.TryGetValue(id, out int mode))
					return mode;
				return part.Rules.UIToggleComponentsByID[id].Default;
			}
			return BaseBuildState.GetToggleMode(ship, part, id);
		}

		protected override void InputImpl()
		{
			// The per-click record is cleared once the button is no longer down.
			if (_partsAddedThisClick != null && _partsAddedThisClick.Count > 0 && !Inputs.Game.UseTool.IsDown)
				_partsAddedThisClick.Clear();
			bool executeOnRelease = ExecuteOnRelease();
			// Acts on a fresh press, while a press begun here is held, or on its release when the
			// subclass executes on release.
			if (Inputs.Game.UseTool.WasPressed ||
				_isPressed && (Inputs.Game.UseTool.IsDown || executeOnRelease && Inputs.Game.UseTool.WasReleased))
			{
				// Forced so the placement reflects the current state at the moment of clicking.
				if (!Refresh(out Ship ship, true, out string cursorText)) return;
				// With ExecuteOnRelease, only the release frame applies; with ExecuteOnPressOnly,
				// only the press frame does, so dragging places nothing.
				if (!executeOnRelease || Inputs.Game.UseTool.WasReleased)
				{
					if (!ExecuteOnPressOnly() || Inputs.Game.UseTool.WasPressed)
					{
						_partsAddedThisClick ??= TempHashSet<IntRect>.Alloc();
						// With PreventSameClickOverwrite, nothing is applied when any rect placed
						// earlier in this click intersects any current bound.
						if (_valid && !(
							PreventSameClickOverwrite() &&
							_partsAddedThisClick.Any(r => _bounds.Any(ir => r.IntersectsWith(ref ir)))))
						{
							// Our build was valid. Send it.
							if (TryApplyUpdate(_sui, ship.TransformPointToWorld(_bounds[0].Center), GetPartMetadata()))
							{
								// Record every placed rect and force a rebuild against the changed
								// ship.
								_partsAddedThisClick?.AddRange(_bounds);
								_forceRefresh = true;
							}
						}
						else if (_partsAddedThisClick.Count == 0)
						{
							// Our build was invalid. Report it.
							PlayErrorSound();
							// The error is reported only when nothing was placed yet in this
							// click, so dragging over one's own placement stays silent.
							foreach (PartInfo pi in _parts.Keys)
								FlashProhibitingParts(ship, pi);
						}
					}
				}
				// Stays true only while the button is still down after this frame.
				_isPressed = Inputs.Game.UseTool.IsDown;
			}
			else
				_isPressed = false;
		}

		/// <summary>
		/// Returns null when no placed part has metadata; otherwise it is keyed by save data built
		/// from each part.
		/// </summary>
		Dictionary<PartSaveData, PartMetadata> GetPartMetadata()
		{
			Dictionary<PartSaveData, PartMetadata> metadata = null;
			foreach ((PartInfo pi, PartMetadata pm) in _parts)
			{
				if (pm == null) continue;
				metadata ??= new();
				var part = new PartSaveData(pi);
				metadata.Add(part, pm);
			}
			return metadata;
		}

		/// <summary>
		/// Three passes: parts whose prohibited zones cover the new part's physical cells (flagged
		/// true); parts physically inside the new part's prohibited cells (flagged false); and
		/// parts overlapping its normal rect. In the last pass, parts that physically intersect are
		/// skipped when overwrite is allowed, and the flag is true only when the physical rects do
		/// not intersect.
		/// </summary>
		void FlashProhibitingParts(Ship ship, PartInfo pi)
		{
			foreach (var loc in pi.Rules.GetPhysicalRect(pi.Location, pi.Rotation))
				foreach (var part in ship.BlueprintParts.GetPartsCausingProhibition(loc))
					FlashProhibitingPart(part, true);

			foreach (var loc in pi.Rules.GetProhibitedCells(pi.Location, pi.Rotation))
			{
				var part = ship.BlueprintParts[loc, PartRectType.Physical];
				if (part != null)
					FlashProhibitingPart(part, false);
			}

			var physicalRect = pi.Rules.GetPhysicalRect(pi.Location, pi.Rotation);
			foreach (var loc in pi.Rules.GetRect(pi.Location, pi.Rotation))
			{
				var part = ship.BlueprintParts[loc, PartRectType.Normal];
				if (part != null)
				{
					if (Settings.BuildAllowOverwrite && part.PhysicalRect.IntersectsWith(ref physicalRect)) continue;
					FlashProhibitingPart(part, !part.PhysicalRect.IntersectsWith(ref physicalRect));
				}
			}
		}

		/// <summary>
		/// Originals' cells seed usedTiles, so a mirrored part overlapping any earlier part is
		/// dropped on its own. The X copy is kept only if its bounds miss all bounds so far, and
		/// the XY copy is tried only after the X copy was accepted. The Y copy is then tested
		/// against everything accepted, so call order decides which copies survive.
		/// </summary>
		void MirrorParts(Ship ship, HashSet<(PartInfo Part, PartMetadata Metadata)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors, IntRect unmirroredBounds, Dictionary<PartInfo, PartMetadata> mirroredParts, HashSet<DoorInfo> mirroredDoors, List<IntRect> bounds, MirrorAxis mirror)
		{
			using var usedTiles = TempHashSet<IntVector2>.Alloc();
			foreach (var (part, _) in unmirroredParts)
				CheckAndMarkTileUsed(part, usedTiles);

			var mirroredBoundsX = MirrorBoundsX(unmirroredBounds, ship);
			if ((mirror & MirrorAxis.Vertical) != 0)
				if (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(ref mirroredBoundsX)))
				{
					MirrorPartsX(unmirroredParts, unmirroredDoors, mirroredParts, mirroredDoors, ship, usedTiles);
					bounds.Add(mirroredBoundsX);
					var mirroredBoundsXY = MirrorBoundsY(mirroredBoundsX, ship);
					if ((mirror & MirrorAxis.Horizontal) != 0)
						if (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(ref mirroredBoundsXY)))
						{
							MirrorPartsXY(unmirroredParts, unmirroredDoors, mirroredParts, mirroredDoors, ship, usedTiles);
							bounds.Add(mirroredBoundsXY);
						}
				}

			var mirroredBoundsY = MirrorBoundsY(unmirroredBounds, ship);
			if ((mirror & MirrorAxis.Horizontal) != 0)
				if (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(ref mirroredBoundsY)))
				{
					MirrorPartsY(unmirroredParts, unmirroredDoors, mirroredParts, mirroredDoors, ship, usedTiles);
					bounds.Add(mirroredBoundsY);
				}
		}

		/// <summary>
		/// Reflects across the X centerline: with Min = Max = 10, X = 12 and Width = 3, the new X
		/// is 10 + 10 − 12 − 3 = 5, so cells 12..14 map to 5..7.
		/// </summary>
		static IntRect MirrorBoundsX(IntRect unmirroredBounds, Ship ship)
		{
			Range<int> centerline = ship.Metadata.GetBuildCenterlineX();
			IntRect ret = unmirroredBounds;
			ret.X = centerline.Min + (centerline.Max - unmirroredBounds.X) - unmirroredBounds.Width;
			return ret;
		}

		/// <summary>
		/// The same reflection as MirrorBoundsX, on Y and Height.
		/// </summary>
		static IntRect MirrorBoundsY(IntRect unmirroredBounds, Ship ship)
		{
			Range<int> centerline = ship.Metadata.GetBuildCenterlineY();
			IntRect ret = unmirroredBounds;
			ret.Y = centerline.Min + (centerline.Max - unmirroredBounds.Y) - unmirroredBounds.Height;
			return ret;
		}

		/// <summary>
		/// Each copy gets its own clone of the metadata, flipped to match; a copy whose cells are
		/// already used is skipped with its metadata, while doors are mirrored without any check.
		/// </summary>
		static void MirrorPartsX(HashSet<(PartInfo Part, PartMetadata Metadata)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors, Dictionary<PartInfo, PartMetadata> mirroredParts, HashSet<DoorInfo> mirroredDoors, Ship ship, HashSet<IntVector2> usedTiles)
		{
			var centerline = ship.Metadata.GetBuildCenterlineX();
			foreach (var (unmirroredPart, unmirroredExtra) in unmirroredParts)
			{
				var part = unmirroredPart.MirrorX(centerline);
				if (!CheckAndMarkTileUsed(part, usedTiles)) continue;
				var extra = unmirroredExtra?.Clone();
				extra?.FlipX(unmirroredPart, part, ship.Rules, centerline);
				mirroredParts.Add(part, extra);
			}
			foreach (var unmirroredDoor in unmirroredDoors)
				mirroredDoors.Add(unmirroredDoor.MirrorX(centerline));
		}

		static void MirrorPartsY(HashSet<(PartInfo Part, PartMetadata Metadata)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors, Dictionary<PartInfo, PartMetadata> mirroredParts, HashSet<DoorInfo> mirroredDoors, Ship ship, HashSet<IntVector2> usedTiles)
		{
			var centerline = ship.Metadata.GetBuildCenterlineY();
			foreach (var (unmirroredPart, unmirroredExtra) in unmirroredParts)
			{
				var part = unmirroredPart.MirrorY(centerline);
				if (!CheckAndMarkTileUsed(part, usedTiles)) continue;
				var extra = unmirroredExtra?.Clone();
				extra?.FlipY(unmirroredPart, part, ship.Rules, centerline);
				mirroredParts.Add(part, extra);
			}
			foreach (var unmirroredDoor in unmirroredDoors)
				mirroredDoors.Add(unmirroredDoor.MirrorY(centerline));
		}

		/// <summary>
		/// Both reflections are applied to each part, door and metadata clone, in X then Y order.
		/// </summary>
		static void MirrorPartsXY(HashSet<(PartInfo Part, PartMetadata Metadata)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors, Dictionary<PartInfo, PartMetadata> mirroredParts, HashSet<DoorInfo> mirroredDoors, Ship ship, HashSet<IntVector2> usedTiles)
		{
			var centerlineX = ship.Metadata.GetBuildCenterlineX();
			var centerlineY = ship.Metadata.GetBuildCenterlineY();
			foreach (var (unmirroredPart, unmirroredExtra) in unmirroredParts)
			{
				var part = unmirroredPart.MirrorX(centerlineX).MirrorY(centerlineY);
				if (!CheckAndMarkTileUsed(part, usedTiles)) continue;
				var extra = unmirroredExtra?.Clone();
				extra?.FlipX(unmirroredPart, part, ship.Rules, centerlineX);
				extra?.FlipY(unmirroredPart, part, ship.Rules, centerlineY);
				mirroredParts.Add(part, extra);
			}
			foreach (var unmirroredDoor in unmirroredDoors)
				mirroredDoors.Add(unmirroredDoor.MirrorX(centerlineX).MirrorY(centerlineY));
		}

		/// <summary>
		/// All-or-nothing: every cell is checked before any is marked, so a rejected part marks
		/// nothing. For example, a 2×1 rect at (3,4) tests and then adds (3,4) and (4,4).
		/// </summary>
		static bool CheckAndMarkTileUsed(PartInfo part, HashSet<IntVector2> tiles)
		{
			var r = part.Rect;
			for (int y = r.Top; y < r.Bottom; y++)
				for (int x = r.Left; x < r.Right; x++)
					if (tiles.Contains(new IntVector2(x, y))) return false;

			for (int y = r.Top; y < r.Bottom; y++)
				for (int x = r.Left; x < r.Right; x++)
					tiles.Add(new IntVector2(x, y));
			return true;
		}

		/// <summary>
		/// What a cell will hold after the update: an existing part the update does not remove,
		/// otherwise a part the update adds, confirmed against the requested rect type; any other
		/// rect type throws.
		/// </summary>
		PartInfo? GetCurrentPartAtCell(Ship ship, IntVector2 cell, PartRectType rectToCheck)
		{
			if (ship.BlueprintParts[cell, rectToCheck] is { } part
				&& !_sui.BlueprintPartsToRemove.Contains((PartInfo)part))
				return (PartInfo)part;
			if (_suiPartsByCell.TryGetValue(cell, out PartInfo pi))
				switch (rectToCheck)
				{
				case PartRectType.Normal:
					if (pi.Rules.GetRect(pi.Location, pi.Rotation).Contains(ref cell))
						return pi;
					break;
				case PartRectType.Physical:
					if (pi.Rules.GetPhysicalRect(pi.Location, pi.Rotation).Contains(ref cell))
						return pi;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(rectToCheck), rectToCheck, null);
				}
			return null;
		}

		/// <summary>
		/// Rebuilds the preview for the selected ship: the parts and doors the subclass places under
		/// the cursor, their mirrored copies, the update that adds them (taking away what they
		/// replace), and the crew paths, buff areas and FTL drives shown with them. False when no
		/// ship this state may edit is selected.
		/// </summary>
		bool Refresh(out Ship ship, bool force, out string cursorText)
		{
			cursorText = null;
			// The selected ship is resolved on each call; nothing persists between ships.
			ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship == null || !CanEdit(ship)) return false;

			// Lazy allocation pairs with the disposal in OnDeselected.
			_unmirroredParts ??= TempHashSet<(PartInfo PartInfo, PartMetadata Metadata)>.Alloc();
			_unmirroredDoors ??= TempHashSet<DoorInfo>.Alloc();
			_parts ??= TempDictionary<PartInfo, PartMetadata>.Alloc();
			_doors ??= TempHashSet<DoorInfo>.Alloc();
			_bounds ??= TempList<IntRect>.Alloc();
			_suiPartsByCell ??= TempDictionary<IntVector2, PartInfo>.Alloc();
			_pendingFtlDrives ??= TempList<PendingFtlDrive>.Alloc();
			_extraCursorText ??= new StringBuilder();

			// With mirroring disabled the axis is none, which skips MirrorParts.
			MirrorAxis mirror = ship.Metadata.BuildMirrorEnabled ? ship.Metadata.BuildMirrorAxis : default;
			bool noAutoDoors = Inputs.Design.NoAutoDoors;
			// A newly selected state, a changed mirror or the no-auto-doors key rebuild even when
			// the cursor has not moved.
			force |= _forceRefresh || mirror != _prevMirror || noAutoDoors != _prevNoAutoDoors;
			_forceRefresh = false;
			_prevMirror = mirror;
			_prevNoAutoDoors = noAutoDoors;

			Vector2 shipMouseLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
			// The subclass's verdict is the starting validity; later checks can only clear it.
			_valid = UpdateAddedParts(ship, shipMouseLoc, _unmirroredParts, _unmirroredDoors, force, out cursorText);

			_parts.Clear();
			_doors.Clear();
			_bounds.Clear();
			if (_unmirroredParts.Count > 0 || _unmirroredDoors.Count > 0)
			{
				// Doors count as one-cell rects at their location cell.
				IntRect unmirroredBounds = IntRect.BoundRects(_unmirroredParts.Select(p => p.PartInfo.Rect)
					.Concat(_unmirroredDoors.Select(d => new IntRect(d.Location.Cell, IntVector2.One))));
				// The originals' bounds go first, so a mirrored copy overlapping them is dropped.
				_bounds.Add(unmirroredBounds);
				// Mirrored copies are added first; the originals are then written through the
				// indexer, so they replace any equal key.
				if (mirror != 0)
					MirrorParts(ship, _unmirroredParts, _unmirroredDoors, unmirroredBounds, _parts, _doors, _bounds, mirror);
				foreach ((PartInfo pi, PartMetadata pm) in _unmirroredParts)
					_parts[pi] = pm;
				_doors.UnionWith(_unmirroredDoors);
			}
			else
				_valid = false;

			_sui?.Release();
			_sui = ShipUpdateInfo.Alloc(ship);
			_invalidReasons = InvalidReasons.None;
			// When editing blueprints, part and group checks are skipped, and doors are added only
			// to the blueprint door list.
			bool performChecks = !IsEditingBlueprints;
			// A part picked up to be moved (and its mirror images) leaves in the same update.
			if (GrabbedPartLoc is { } grabbedLoc && ship.BlueprintParts[grabbedLoc, PartRectType.Normal] is { } grabbed)
				_sui.TryRemoveBlueprintPart(grabbed, performChecks, out _, includeMirrored: mirror != 0);
			bool allowOverwrite = Settings.BuildAllowOverwrite || ForceAllowOverwrite();
			// The key inverts the setting: auto doors on with the key held gives false, and off
			// with the key held gives true.
			bool autoDoors = Settings.BuildAutoDoors != noAutoDoors;
			foreach (PartInfo pi in _parts.Keys)
			{
				// Each part's own validity test is deferred to the group test below, but its
				// failure reasons are still collected.
				if (!_sui.TryAddBlueprintPart(pi.Rules, pi.Location, pi.Rotation, performChecks, allowOverwrite, autoDoors, Settings.AutoHireCrew, out InvalidReasons reasons, testValidity: false))
				{
					_valid = false;
					_invalidReasons |= reasons;
				}
			}
			// The group is judged as a whole: a part may touch the ship only through another of it.
			if (performChecks && !_sui.TestValidity(out InvalidReasons groupReasons))
			{
				_valid = false;
				_invalidReasons |= groupReasons;
			}
			foreach (DoorInfo di in _doors)
			{
				// A location that already holds a door in the update gets no new one.
				if (_sui.GetCurrentBlueprintDoorAtLocation(di.Location) != null) continue;
				_sui.BlueprintDoorsToAdd.Add(di);
				if (performChecks)
					_sui.DoorsToAdd.Add(di);
			}
			// Rebuilt after all additions, so GetCurrentPartAtCell sees this update.
			_suiPartsByCell.Clear();
			foreach (PartInfo pi in _sui.BlueprintPartsToAdd)
				foreach (IntVector2 cell in pi.Rect.GetCells())
					_suiPartsByCell[cell] = pi;

			// FTL drives the preview would add, for the jump efficiency shown while placing.
			_pendingFtlDrives.Clear();
			// Each FTL component's location is converted from part space to ship coordinates using
			// the part's location and rotation.
			foreach (PartInfo pi in _parts.Keys)
				foreach (FtlDriveRules ftl in pi.Rules.Components.OfType<FtlDriveRules>())
					_pendingFtlDrives.Add(new PendingFtlDrive { Rules = ftl, Location = pi.Rules.TransformPointToShip(ftl.GetTotalLocation(pi.Rules), pi.Location, pi.Rotation), PartRect = pi.Rect });

			_buffProviders = null;
			if (ShowBuffs())
				foreach (PartInfo pi in _parts.Keys)
					foreach (BasePartBuffProviderRules rules in pi.Rules.Components.OfType<BasePartBuffProviderRules>())
						(_buffProviders ??= new()).Add((pi, rules));

			// Crew and ammo access of each new part; a part nobody can reach is reported under
			// the cursor.
			_crewPaths = null;
			_extraCursorText.Clear();
			if (_valid && ShowCrewPaths() && !SuppressExpensiveAlgorithms())
			{
				// An out parameter cannot be captured by a lambda, so the ship is copied to a
				// local.
				Ship s = ship;
				_crewPaths = new();
				foreach (PartInfo pi in _parts.Keys)
				{
					var paths = new List<(List<IntVector2> Path, CappedLine Line)>();
					GetCrewPathInfo(ship, pi, paths, _extraCursorText, (part, id) => GetToggleMode(s, part, id), _sui);
					_crewPaths.Add(pi, paths);
				}
				// Unreachable-part messages are appended after the subclass's cursor text, on a
				// new line.
				if (_extraCursorText.Length > 0)
					cursorText = string.IsNullOrEmpty(cursorText) ? _extraCursorText.ToString() : cursorText + "\n" + _extraCursorText;
			}
			return true;
		}

		/// <summary>
		/// The cell of a part that was picked up to be moved; placing takes it off the ship in the
		/// same update.
		/// </summary>
		protected virtual IntVector2? GrabbedPartLoc => null;

		/// <summary>
		/// False makes Refresh return false, so this state neither draws nor acts on that ship.
		/// </summary>
		protected virtual bool CanEdit(Ship ship) => true;
		protected virtual bool ForceAllowOverwrite() => false;
		/// <summary>
		/// True skips the automatic-door preview and the crew path computation.
		/// </summary>
		protected virtual bool SuppressExpensiveAlgorithms() => false;
		protected virtual bool ShowCrewPaths() => true;
		protected virtual bool ShowBuffs() => true;
		protected virtual bool PreventSameClickOverwrite() => true;
		/// <summary>
		/// True keeps mirrored copies even when their bounds overlap earlier ones; the per-tile
		/// check still applies.
		/// </summary>
		protected virtual bool AllowOverlappingMirrors() => false;
		protected virtual bool ExecuteOnRelease() => false;
		protected virtual bool ExecuteOnPressOnly() => false;
	}
}
