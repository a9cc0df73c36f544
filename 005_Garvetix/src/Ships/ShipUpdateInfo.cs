using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Ships;

/// <summary>
/// A change to one ship: planned (blueprint) parts and doors added or removed, built (physical)
/// parts and doors added, removed or repaired, and crew hired or fired. It is recorded against
/// the ship as it stands, sent as an <c>MPUpdateShipInput</c>, applied, and reversed for undo.
/// <para><see cref="ApplyBlueprints"/> changes only the plan; <see cref="ApplyPhysical"/> builds,
/// removes and repairs, and hires or fires crew; <see cref="Apply"/> does both.</para>
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class ShipUpdateInfo : ReferenceCounted
{
	[Serialize] private Ship _ship;
	[Serialize] public List<PartInfo> BlueprintPartsToAdd { get; private set; } = new List<PartInfo>();
	[Serialize] public List<PartInfo> BlueprintPartsToRemove { get; private set; } = new List<PartInfo>();
	[Serialize] public List<DoorInfo> BlueprintDoorsToAdd { get; private set; } = new List<DoorInfo>();
	[Serialize] public List<DoorInfo> BlueprintDoorsToRemove { get; private set; } = new List<DoorInfo>();
	[Serialize] public List<PartInfo> PartsToAdd { get; private set; } = new List<PartInfo>();
	[Serialize] public List<PartInfo> PartsToRemove { get; private set; } = new List<PartInfo>();
	[Serialize] public List<PartInfo> PartsToRepair { get; private set; } = new List<PartInfo>();
	[Serialize] public List<DoorInfo> DoorsToAdd { get; private set; } = new List<DoorInfo>();
	[Serialize] public List<DoorInfo> DoorsToRemove { get; private set; } = new List<DoorInfo>();
	/// <summary>
	/// Crew to hire (above zero) or to fire at random (below zero).
	/// </summary>
	[Serialize] public int CrewToHireOrFire { get; set; }
	/// <summary>
	/// The crew fired by name (from the roster or the crew selection).
	/// </summary>
	[Serialize] public List<ObjectID> CrewIDsToFire { get; private set; } = new List<ObjectID>();

	public Ship Ship => _ship;

	public bool HasBlueprintModifications =>
		BlueprintPartsToAdd.Count > 0 || BlueprintPartsToRemove.Count > 0
		|| BlueprintDoorsToAdd.Count > 0 || BlueprintDoorsToRemove.Count > 0;

	public bool HasPhysicalModifications =>
		PartsToAdd.Count > 0 || PartsToRemove.Count > 0 || PartsToRepair.Count > 0
		|| DoorsToAdd.Count > 0 || DoorsToRemove.Count > 0;

	public bool HasCrewModifications => CrewToHireOrFire != 0 || CrewIDsToFire.Count > 0;

	public bool HasModifications => HasBlueprintModifications || HasPhysicalModifications || HasCrewModifications;

	public bool HasBlueprintAdditions => BlueprintPartsToAdd.Count > 0 || BlueprintDoorsToAdd.Count > 0;

	static ShipUpdateInfo()
	{
		ObjectPool<ShipUpdateInfo>.Allocator = () => new ShipUpdateInfo();
		ObjectPool<ShipUpdateInfo>.Initializer = (ref ShipUpdateInfo sui) => sui._refCount = 1;
	}

	/// <summary>
	/// Also used by the serializer, which fills the fields; a read update belongs to its reader.
	/// </summary>
	private ShipUpdateInfo()
	{
		_refCount = 1;
	}

	/// <summary>
	/// An empty update of <paramref name="ship"/>; the caller owns one reference.
	/// </summary>
	public static ShipUpdateInfo Alloc(Ship ship)
	{
		if (ship == null) throw new ArgumentNullException(nameof(ship));
		ShipUpdateInfo sui = ObjectPool<ShipUpdateInfo>.Alloc();
		sui._ship = ship;
		return sui;
	}

	public ShipUpdateInfo Clone()
	{
		ShipUpdateInfo clone = Alloc(_ship);
		clone.CopyFrom(this, false);
		return clone;
	}

	/// <summary>
	/// The update that undoes this one: every addition becomes a removal and the other way round.
	/// Repairs and crew changes cannot be undone, so they are left out. The caller owns the result.
	/// </summary>
	public ShipUpdateInfo Reverse()
	{
		ShipUpdateInfo reversed = Alloc(_ship);
		reversed.CopyFrom(this, true);
		return reversed;
	}

	public void Clear()
	{
		BlueprintPartsToAdd.Clear();
		BlueprintPartsToRemove.Clear();
		BlueprintDoorsToAdd.Clear();
		BlueprintDoorsToRemove.Clear();
		PartsToAdd.Clear();
		PartsToRemove.Clear();
		PartsToRepair.Clear();
		DoorsToAdd.Clear();
		DoorsToRemove.Clear();
		CrewToHireOrFire = 0;
		CrewIDsToFire.Clear();
	}

	/// <summary>
	/// Drops from this update every change that <paramref name="other"/> also holds (the history
	/// keeps only what the player changed, not a repair that went with it).
	/// </summary>
	public void Exclude(ShipUpdateInfo other)
	{
		if (other == null) throw new ArgumentNullException(nameof(other));
		BlueprintPartsToAdd.RemoveAll(other.BlueprintPartsToAdd.Contains);
		BlueprintPartsToRemove.RemoveAll(other.BlueprintPartsToRemove.Contains);
		BlueprintDoorsToAdd.RemoveAll(other.BlueprintDoorsToAdd.Contains);
		BlueprintDoorsToRemove.RemoveAll(other.BlueprintDoorsToRemove.Contains);
		PartsToAdd.RemoveAll(other.PartsToAdd.Contains);
		PartsToRemove.RemoveAll(other.PartsToRemove.Contains);
		PartsToRepair.RemoveAll(other.PartsToRepair.Contains);
		DoorsToAdd.RemoveAll(other.DoorsToAdd.Contains);
		DoorsToRemove.RemoveAll(other.DoorsToRemove.Contains);
		CrewToHireOrFire -= other.CrewToHireOrFire;
		CrewIDsToFire.RemoveAll(other.CrewIDsToFire.Contains);
	}

	/// <summary>
	/// Whether <paramref name="other"/> holds the same changes of the same ship (the confirmed copy
	/// of a local update).
	/// </summary>
	public bool MatchesUpdates(ShipUpdateInfo other)
	{
		if (other == null) throw new ArgumentNullException(nameof(other));
		return other._ship == _ship
			&& BlueprintPartsToAdd.SequenceEqual(other.BlueprintPartsToAdd)
			&& BlueprintPartsToRemove.SequenceEqual(other.BlueprintPartsToRemove)
			&& BlueprintDoorsToAdd.SequenceEqual(other.BlueprintDoorsToAdd)
			&& BlueprintDoorsToRemove.SequenceEqual(other.BlueprintDoorsToRemove)
			&& PartsToAdd.SequenceEqual(other.PartsToAdd)
			&& PartsToRemove.SequenceEqual(other.PartsToRemove)
			&& PartsToRepair.SequenceEqual(other.PartsToRepair)
			&& DoorsToAdd.SequenceEqual(other.DoorsToAdd)
			&& DoorsToRemove.SequenceEqual(other.DoorsToRemove)
			&& CrewToHireOrFire == other.CrewToHireOrFire
			&& CrewIDsToFire.SequenceEqual(other.CrewIDsToFire);
	}

	void CopyFrom(ShipUpdateInfo source, bool reverse)
	{
		BlueprintPartsToAdd.AddRange(reverse ? source.BlueprintPartsToRemove : source.BlueprintPartsToAdd);
		BlueprintPartsToRemove.AddRange(reverse ? source.BlueprintPartsToAdd : source.BlueprintPartsToRemove);
		BlueprintDoorsToAdd.AddRange(reverse ? source.BlueprintDoorsToRemove : source.BlueprintDoorsToAdd);
		BlueprintDoorsToRemove.AddRange(reverse ? source.BlueprintDoorsToAdd : source.BlueprintDoorsToRemove);
		PartsToAdd.AddRange(reverse ? source.PartsToRemove : source.PartsToAdd);
		PartsToRemove.AddRange(reverse ? source.PartsToAdd : source.PartsToRemove);
		DoorsToAdd.AddRange(reverse ? source.DoorsToRemove : source.DoorsToAdd);
		DoorsToRemove.AddRange(reverse ? source.DoorsToAdd : source.DoorsToRemove);
		if (!reverse)
		{
			PartsToRepair.AddRange(source.PartsToRepair);
			CrewToHireOrFire = source.CrewToHireOrFire;
			CrewIDsToFire.AddRange(source.CrewIDsToFire);
		}
	}

	#region The plan as this update leaves it
	/// <summary>
	/// The planned part covering <paramref name="cell"/> once this update is applied, or null.
	/// </summary>
	public PartInfo? GetCurrentBlueprintPartAtCell(IntVector2 cell, PartRectType rectType = PartRectType.Normal)
	{
		foreach (PartInfo pi in BlueprintPartsToAdd)
		{
			if (GetRect(pi, rectType).Contains(cell))
				return pi;
		}
		BlueprintPart part = _ship.BlueprintParts[cell, rectType];
		if (part != null && !BlueprintPartsToRemove.Contains(part))
			return part;
		return null;
	}

	public DoorInfo? GetCurrentBlueprintDoorAtLocation(DoorLocation loc)
	{
		foreach (DoorInfo di in BlueprintDoorsToAdd)
		{
			if (di.Location == loc)
				return di;
		}
		BlueprintDoor door = _ship.BlueprintDoors[loc];
		if (door != null && !BlueprintDoorsToRemove.Contains(door))
			return door;
		return null;
	}

	static IntRect GetRect(PartInfo pi, PartRectType rectType) => rectType == PartRectType.Physical ? pi.PhysicalRect : pi.Rect;

	/// <summary>
	/// The door places on the edge of a part of <paramref name="rules"/> at <paramref name="loc"/>
	/// where it would meet a planned walled part: those where both sides allow a door
	/// (<paramref name="valid"/> true), or those where one side does not (false).
	/// </summary>
	public IEnumerable<DoorLocation> GetHypotheticalBlueprintDoorLocations(PartRules rules, IntVector2 loc, int rot, bool valid)
	{
		if (rules == null) throw new ArgumentNullException(nameof(rules));
		IntRect rect = rules.GetRect(loc, rot);
		foreach (var (_, outside, doorLoc) in GetEdgeCells(rect))
		{
			PartInfo? neighbor = GetCurrentBlueprintPartAtCell(outside);
			if (neighbor == null || !neighbor.Value.Rules.IsWalled)
				continue;
			bool allowed = PartRules.AllowsDoorBetween(doorLoc, rules, loc, rot,
				neighbor.Value.Rules, neighbor.Value.Location, neighbor.Value.Rotation);
			if (allowed == valid)
				yield return doorLoc;
		}
	}

	/// <summary>
	/// Each cell on the edge of <paramref name="rect"/> with the cell beyond it and the door place
	/// between the two.
	/// </summary>
	static IEnumerable<(IntVector2 Cell, IntVector2 Outside, DoorLocation Door)> GetEdgeCells(IntRect rect)
	{
		for (int x = rect.Left; x < rect.Right; x++)
		{
			yield return (new IntVector2(x, rect.Top), new IntVector2(x, rect.Top - 1),
				new DoorLocation(new IntVector2(x, rect.Top), DoorOrientation.Horizontal));
			yield return (new IntVector2(x, rect.Bottom - 1), new IntVector2(x, rect.Bottom),
				new DoorLocation(new IntVector2(x, rect.Bottom), DoorOrientation.Horizontal));
		}
		for (int y = rect.Top; y < rect.Bottom; y++)
		{
			yield return (new IntVector2(rect.Left, y), new IntVector2(rect.Left - 1, y),
				new DoorLocation(new IntVector2(rect.Left, y), DoorOrientation.Vertical));
			yield return (new IntVector2(rect.Right - 1, y), new IntVector2(rect.Right, y),
				new DoorLocation(new IntVector2(rect.Right, y), DoorOrientation.Vertical));
		}
	}
	#endregion

	#region Recording blueprint changes
	/// <summary>
	/// Plans a part of <paramref name="rules"/>. Parts it overlaps are removed when
	/// <paramref name="replaceExisting"/>, otherwise it fails with
	/// <see cref="InvalidReasons.ExistingPart"/>. With <paramref name="performChecks"/> the part is
	/// also built (and the plan must stay valid); <paramref name="addRequiredDoors"/> plans a door to
	/// each walled neighbour not yet reached, and <paramref name="hireCrew"/> hires the crew the part
	/// holds. On failure nothing is recorded. <paramref name="noError"/> only quietens the failure
	/// (a generator trying places). Without <paramref name="testValidity"/> the caller tests the
	/// plan once a group of parts is added (<see cref="TestValidity"/>).
	/// </summary>
	public bool TryAddBlueprintPart(PartRules rules, IntVector2 loc, int rot, bool performChecks, bool replaceExisting,
		bool addRequiredDoors, bool hireCrew, out InvalidReasons reasons, bool noError = false, bool testValidity = true)
	{
		if (rules == null) throw new ArgumentNullException(nameof(rules));
		reasons = InvalidReasons.None;
		var info = new PartInfo(rules, loc, rot);
		using ShipUpdateInfo attempt = Clone();

		// The overlapped parts, as the plan stands with this update's changes.
		foreach (IntVector2 cell in info.Rect.GetCells())
		{
			PartInfo? existing = attempt.GetCurrentBlueprintPartAtCell(cell);
			if (existing == null || existing.Value == info)
				continue;
			if (!replaceExisting)
			{
				reasons |= InvalidReasons.ExistingPart;
				return false;
			}
			attempt.RemoveBlueprintPart(existing.Value, performChecks);
		}
		if (attempt.GetCurrentBlueprintPartAtCell(info.Location) is PartInfo same && same == info)
		{
			reasons |= InvalidReasons.ExistingPart;
			return false;
		}
		if (!rules.IsBuildable && performChecks)
		{
			reasons |= InvalidReasons.PartNotBuildable;
			return false;
		}

		AddBlueprint(attempt.BlueprintPartsToAdd, attempt.BlueprintPartsToRemove, info);
		if (performChecks)
			AddPhysical(attempt.PartsToAdd, attempt.PartsToRemove, info);
		if (addRequiredDoors && rules.IsWalled)
			attempt.AddRequiredDoors(info, performChecks);
		if (hireCrew && performChecks)
			attempt.CrewToHireOrFire += rules.CrewCapacity;

		if (performChecks && testValidity && !attempt.TestValidity(out reasons))
			return false;

		Clear();
		CopyFrom(attempt, false);
		return true;
	}

	void AddRequiredDoors(PartInfo info, bool physical)
	{
		DoorRules doorRules = _ship.Rules.DefaultDoor;
		using var reached = TempHashSet<PartInfo>.Alloc();
		foreach (var (_, outside, doorLoc) in GetEdgeCells(info.Rect))
		{
			PartInfo? neighbor = GetCurrentBlueprintPartAtCell(outside);
			if (neighbor == null || !neighbor.Value.Rules.IsWalled || reached.Contains(neighbor.Value))
				continue;
			if (GetCurrentBlueprintDoorAtLocation(doorLoc) != null)
			{
				reached.Add(neighbor.Value);
				continue;
			}
			if (!PartRules.AllowsDoorBetween(doorLoc, info.Rules, info.Location, info.Rotation,
				neighbor.Value.Rules, neighbor.Value.Location, neighbor.Value.Rotation))
				continue;
			var door = new DoorInfo(doorRules, doorLoc);
			AddBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, door);
			if (physical)
				AddPhysical(DoorsToAdd, DoorsToRemove, door);
			reached.Add(neighbor.Value);
		}
	}

	/// <summary>
	/// Takes <paramref name="part"/> out of the plan; when <paramref name="permanent"/> the built
	/// part goes too (deconstruction). <paramref name="includeMirrored"/> takes its mirror images
	/// (the ship's build mirror) as well. Fails, recording nothing, when the plan would lose its
	/// last part or become invalid.
	/// </summary>
	public bool TryRemoveBlueprintPart(BlueprintPart part, bool permanent, out InvalidReasons reasons,
		bool includeMirrored = false, bool leaveCorridors = false)
	{
		if (part == null) throw new ArgumentNullException(nameof(part));
		using var parts = TempList<BlueprintPart>.Alloc();
		parts.Add(part);
		return TryRemoveBlueprintParts(parts, permanent, out reasons, includeMirrored, leaveCorridors);
	}

	public bool TryRemoveBlueprintParts(IEnumerable<BlueprintPart> parts, bool permanent, out InvalidReasons reasons,
		bool includeMirrored = false, bool leaveCorridors = false)
	{
		if (parts == null) throw new ArgumentNullException(nameof(parts));
		reasons = InvalidReasons.None;
		using ShipUpdateInfo attempt = Clone();
		foreach (BlueprintPart part in parts)
		{
			attempt.RemoveBlueprintPart(part, permanent);
			if (includeMirrored)
			{
				foreach (BlueprintPart mirrored in _ship.BlueprintParts.GetMirroredParts(part, MirrorClass.Build))
					attempt.RemoveBlueprintPart(mirrored, permanent);
			}
		}

		int remaining = _ship.BlueprintParts.Count + attempt.BlueprintPartsToAdd.Count - attempt.BlueprintPartsToRemove.Count;
		if (remaining <= 0)
		{
			reasons |= InvalidReasons.CantRemoveLastPart;
			return false;
		}
		if (!attempt.TestValidity(out reasons))
			return false;

		Clear();
		CopyFrom(attempt, false);
		return true;
	}

	void RemoveBlueprintPart(PartInfo info, bool permanent)
	{
		// The doors on the part's edge go with it.
		foreach (var (_, _, doorLoc) in GetEdgeCells(info.Rect))
		{
			if (GetCurrentBlueprintDoorAtLocation(doorLoc) is DoorInfo door)
				RemoveBlueprintDoor(door, permanent);
		}
		RemoveBlueprint(BlueprintPartsToAdd, BlueprintPartsToRemove, info);
		if (permanent && info.GetPart(_ship) != null)
			RemovePhysical(PartsToAdd, PartsToRemove, info);
	}

	/// <summary>
	/// Plans <paramref name="door"/>; when <paramref name="permanent"/> it is built too.
	/// </summary>
	public void AddBlueprintDoor(DoorInfo door, bool permanent)
	{
		AddBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, door);
		if (permanent)
			AddPhysical(DoorsToAdd, DoorsToRemove, door);
	}

	public void RemoveBlueprintDoor(DoorInfo door, bool permanent)
	{
		RemoveBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, door);
		if (permanent && door.GetDoor(_ship) != null)
			RemovePhysical(DoorsToAdd, DoorsToRemove, door);
	}

	public void RemoveBlueprintDoor(BlueprintDoor door, bool permanent)
	{
		if (door == null) throw new ArgumentNullException(nameof(door));
		RemoveBlueprintDoor((DoorInfo)door, permanent);
	}

	// An addition cancels a pending removal of the same thing and the other way round, so an
	// update never holds both.
	static void AddBlueprint<T>(List<T> toAdd, List<T> toRemove, T item)
	{
		if (!toRemove.Remove(item) && !toAdd.Contains(item))
			toAdd.Add(item);
	}

	static void RemoveBlueprint<T>(List<T> toAdd, List<T> toRemove, T item)
	{
		if (!toAdd.Remove(item) && !toRemove.Contains(item))
			toRemove.Add(item);
	}

	static void AddPhysical<T>(List<T> toAdd, List<T> toRemove, T item) => AddBlueprint(toAdd, toRemove, item);

	static void RemovePhysical<T>(List<T> toAdd, List<T> toRemove, T item) => RemoveBlueprint(toAdd, toRemove, item);

	/// <summary>
	/// Empties the plan.
	/// </summary>
	public void ClearBlueprints()
	{
		foreach (BlueprintDoor door in _ship.BlueprintDoors)
			RemoveBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, (DoorInfo)door);
		foreach (BlueprintPart part in _ship.BlueprintParts)
			RemoveBlueprint(BlueprintPartsToAdd, BlueprintPartsToRemove, (PartInfo)part);
	}

	/// <summary>
	/// Takes out of the plan every part and door that is invalid.
	/// </summary>
	public void RemoveInvalidBlueprints()
	{
		_ship.UpdateBlueprintValidity();
		foreach (BlueprintDoor door in _ship.BlueprintDoors.InvalidDoors)
			RemoveBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, (DoorInfo)door);
		foreach (BlueprintPart part in _ship.BlueprintParts.InvalidParts)
			RemoveBlueprintPart(part, false);
	}

	/// <summary>
	/// Makes the plan that of <paramref name="prototype"/> (a ship of the same rules).
	/// </summary>
	public void CopyBlueprintsFromShip(Ship prototype)
	{
		if (prototype == null) throw new ArgumentNullException(nameof(prototype));
		ClearBlueprints();
		foreach (BlueprintPart part in prototype.BlueprintParts)
			AddBlueprint(BlueprintPartsToAdd, BlueprintPartsToRemove, new PartInfo(_ship.Rules.PartsByID[part.Rules.ID], part.Location, part.Rotation));
		foreach (BlueprintDoor door in prototype.BlueprintDoors)
			AddBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, new DoorInfo(_ship.Rules.DoorsByID[door.Rules.ID], door.Location));
	}

	/// <summary>
	/// Makes the plan the shape of an image: a part of <paramref name="rules"/> on each pixel that
	/// passes <paramref name="pixelCheck"/>, the image centred on the ship's origin.
	/// </summary>
	public void CopyShapeFromTextureData(TextureData data, PartRules rules, Predicate<IntColor> pixelCheck)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (rules == null) throw new ArgumentNullException(nameof(rules));
		if (pixelCheck == null) throw new ArgumentNullException(nameof(pixelCheck));
		ClearBlueprints();
		IntVector2 size = data.PixelSize;
		IntVector2 offset = new IntVector2(-size.X / 2, -size.Y / 2);
		for (int y = 0; y < size.Y; y++)
		{
			for (int x = 0; x < size.X; x++)
			{
				if (pixelCheck(data[x, y]))
					AddBlueprint(BlueprintPartsToAdd, BlueprintPartsToRemove, new PartInfo(rules, new IntVector2(x, y) + offset, 0));
			}
		}
	}

	/// <summary>
	/// Moves the whole plan so its centre is on the ship's origin; the metadata of each moved part
	/// is put in <paramref name="metadata"/> under its new place, to go with the update.
	/// </summary>
	public void RecenterBlueprints(Dictionary<PartSaveData, PartMetadata> metadata)
	{
		if (metadata == null) throw new ArgumentNullException(nameof(metadata));
		if (_ship.BlueprintParts.BoundingRect is not IntRect bounds)
			return;
		IntVector2 offset = new IntVector2(-(bounds.Left + bounds.Width / 2), -(bounds.Top + bounds.Height / 2));
		if (offset == IntVector2.Zero)
			return;
		foreach (BlueprintDoor door in _ship.BlueprintDoors)
		{
			RemoveBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, (DoorInfo)door);
			AddBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, new DoorInfo(door.Rules, new DoorLocation(door.Location.Cell + offset, door.Location.Orientation)));
		}
		foreach (BlueprintPart part in _ship.BlueprintParts)
		{
			var moved = new PartInfo(part.Rules, part.Location + offset, part.Rotation);
			RemoveBlueprint(BlueprintPartsToAdd, BlueprintPartsToRemove, (PartInfo)part);
			AddBlueprint(BlueprintPartsToAdd, BlueprintPartsToRemove, moved);
			var partMetadata = new PartMetadata(_ship, part, _ => true);
			if (partMetadata.HasMetadata)
				metadata[new PartSaveData(moved)] = partMetadata;
		}
	}
	#endregion

	#region Recording physical changes
	/// <summary>
	/// Builds the parts and doors the plan holds and removes those it does not.
	/// </summary>
	public void MatchPhysicalToBlueprints()
	{
		foreach (BlueprintDoor door in _ship.BlueprintDoors.UnmatchedDoors)
			AddPhysical(DoorsToAdd, DoorsToRemove, (DoorInfo)door);
		foreach (Door door in _ship.Doors.UnmatchedDoors)
			RemovePhysical(DoorsToAdd, DoorsToRemove, (DoorInfo)door);
		foreach (Part part in _ship.Parts.UnmatchedParts)
			RemovePhysical(PartsToAdd, PartsToRemove, (PartInfo)part);
		foreach (BlueprintPart part in _ship.BlueprintParts.UnmatchedParts)
			AddPhysical(PartsToAdd, PartsToRemove, (PartInfo)part);
	}

	/// <summary>
	/// Makes the plan what is built; with <paramref name="matchDestroyed"/> the destroyed parts and
	/// doors waiting for a rebuild stay planned.
	/// </summary>
	public void MatchBlueprintsToPhysical(bool matchDestroyed)
	{
		using var keepParts = TempHashSet<PartInfo>.Alloc();
		using var keepDoors = TempHashSet<DoorInfo>.Alloc();
		foreach (Part part in _ship.Parts)
			keepParts.Add(part);
		foreach (Door door in _ship.Doors)
			keepDoors.Add(door);
		if (matchDestroyed)
		{
			foreach (DestroyedPart part in _ship.DestroyedParts)
				keepParts.Add(part);
			foreach (DestroyedDoor door in _ship.DestroyedDoors)
				keepDoors.Add(door);
		}
		foreach (BlueprintDoor door in _ship.BlueprintDoors)
		{
			if (!keepDoors.Remove(door))
				RemoveBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, (DoorInfo)door);
		}
		foreach (BlueprintPart part in _ship.BlueprintParts)
		{
			if (!keepParts.Remove(part))
				RemoveBlueprint(BlueprintPartsToAdd, BlueprintPartsToRemove, (PartInfo)part);
		}
		foreach (PartInfo part in keepParts)
			AddBlueprint(BlueprintPartsToAdd, BlueprintPartsToRemove, part);
		foreach (DoorInfo door in keepDoors)
			AddBlueprint(BlueprintDoorsToAdd, BlueprintDoorsToRemove, door);
	}

	public void RepairPart(Part part)
	{
		if (part == null) throw new ArgumentNullException(nameof(part));
		if (part.Health < part.Rules.MaxHealth && !PartsToRepair.Contains(part))
			PartsToRepair.Add(part);
	}

	/// <summary>
	/// Rebuilds a destroyed part where the plan still holds it, with the destroyed doors on its
	/// edge when <paramref name="rebuildDoors"/> and its crew when <paramref name="hireCrew"/>.
	/// Fails with <see cref="InvalidReasons.Blocked"/> when something is in the way.
	/// </summary>
	public bool TryRebuildPart(DestroyedPart part, bool rebuildDoors, bool hireCrew, out InvalidReasons reasons)
	{
		if (part == null) throw new ArgumentNullException(nameof(part));
		reasons = InvalidReasons.None;
		if (TestBlockage(_ship, part.Rect, false))
		{
			reasons |= InvalidReasons.Blocked;
			return false;
		}
		AddPhysical(PartsToAdd, PartsToRemove, (PartInfo)part);
		if (rebuildDoors)
		{
			foreach (DestroyedDoor door in part.GetDestroyedDoors())
				AddPhysical(DoorsToAdd, DoorsToRemove, (DoorInfo)door);
		}
		if (hireCrew)
			CrewToHireOrFire += part.Rules.CrewCapacity;
		return true;
	}

	/// <summary>
	/// Rebuilds a destroyed door; it needs a built or rebuilt part on one side of it.
	/// </summary>
	public bool TryRebuildDoor(DestroyedDoor door, out InvalidReasons reasons)
	{
		if (door == null) throw new ArgumentNullException(nameof(door));
		reasons = InvalidReasons.None;
		DoorLocation loc = door.Location;
		bool hasPart(IntVector2 cell) => _ship.Parts.HasPartAt(cell) || PartsToAdd.Any(p => p.Rect.Contains(cell));
		if (!hasPart(loc.Cell) && !hasPart(loc.OppositeCell))
		{
			reasons |= InvalidReasons.NotAllowed;
			return false;
		}
		AddPhysical(DoorsToAdd, DoorsToRemove, (DoorInfo)door);
		return true;
	}

	/// <summary>
	/// Records what a construction of the ship does with <paramref name="flags"/>: repairs damaged
	/// parts, rebuilds destroyed ones, builds and removes to match the plan, and hires (at most
	/// <paramref name="maxCrewToHire"/>) or fires crew to fill the crew capacity. Fails when a
	/// rebuilt or new part is blocked, unless <paramref name="blockedOK"/>, in which case the
	/// blocked parts are left out.
	/// </summary>
	public bool TryConstruct(ConstructionFlags flags, int maxCrewToHire = int.MaxValue, bool blockedOK = true)
	{
		bool blocked = false;
		if ((flags & ConstructionFlags.RepairExisting) != 0)
		{
			foreach (Part part in _ship.Parts.DamagedParts)
				RepairPart(part);
		}
		if ((flags & ConstructionFlags.RebuildDestroyed) != 0)
		{
			foreach (DestroyedPart part in _ship.DestroyedParts)
			{
				if (TestBlockage(_ship, part.Rect, false))
				{
					blocked = true;
					if (blockedOK)
						continue;
				}
				AddPhysical(PartsToAdd, PartsToRemove, (PartInfo)part);
			}
			foreach (DestroyedDoor door in _ship.DestroyedDoors)
				AddPhysical(DoorsToAdd, DoorsToRemove, (DoorInfo)door);
		}
		if ((flags & ConstructionFlags.MatchBlueprints) != 0)
		{
			foreach (BlueprintPart part in _ship.BlueprintParts.UnmatchedParts)
			{
				if (TestBlockage(_ship, part.Rect, false))
				{
					blocked = true;
					if (blockedOK)
						continue;
				}
				AddPhysical(PartsToAdd, PartsToRemove, (PartInfo)part);
			}
			foreach (Part part in _ship.Parts.UnmatchedParts)
				RemovePhysical(PartsToAdd, PartsToRemove, (PartInfo)part);
			foreach (BlueprintDoor door in _ship.BlueprintDoors.UnmatchedDoors)
				AddPhysical(DoorsToAdd, DoorsToRemove, (DoorInfo)door);
			foreach (Door door in _ship.Doors.UnmatchedDoors)
				RemovePhysical(DoorsToAdd, DoorsToRemove, (DoorInfo)door);
		}

		int capacity = _ship.Crew.TotalCrewCapacity
			+ PartsToAdd.Sum(p => p.Rules.CrewCapacity) - PartsToRemove.Sum(p => p.Rules.CrewCapacity);
		int delta = capacity - _ship.Crew.Assigned.Count;
		if (delta > 0 && (flags & ConstructionFlags.HireCrew) != 0)
			CrewToHireOrFire = Math.Min(delta, Math.Max(0, maxCrewToHire));
		else if (delta < 0 && (flags & ConstructionFlags.FireCrew) != 0)
			CrewToHireOrFire = delta;

		return !blocked || blockedOK;
	}
	#endregion

	#region Checks
	/// <summary>
	/// Whether what the update removes is still there and what it adds is not (another update may
	/// have come first).
	/// </summary>
	public bool CanApply() => CanApplyBlueprints() && CanApplyPhysical();

	public bool CanApplyBlueprints()
	{
		foreach (PartInfo pi in BlueprintPartsToRemove)
		{
			if (pi.GetBlueprintPart(_ship) == null)
				return false;
		}
		foreach (DoorInfo di in BlueprintDoorsToRemove)
		{
			if (di.GetBlueprintDoor(_ship) == null)
				return false;
		}
		foreach (PartInfo pi in BlueprintPartsToAdd)
		{
			if (pi.GetBlueprintPart(_ship) != null)
				return false;
		}
		foreach (DoorInfo di in BlueprintDoorsToAdd)
		{
			if (di.GetBlueprintDoor(_ship) != null)
				return false;
		}
		return true;
	}

	public bool CanApplyPhysical()
	{
		foreach (PartInfo pi in PartsToRemove)
		{
			if (pi.GetPart(_ship) == null)
				return false;
		}
		foreach (PartInfo pi in PartsToRepair)
		{
			if (pi.GetPart(_ship) == null)
				return false;
		}
		foreach (DoorInfo di in DoorsToRemove)
		{
			if (di.GetDoor(_ship) == null)
				return false;
		}
		foreach (PartInfo pi in PartsToAdd)
		{
			if (pi.GetPart(_ship) != null)
				return false;
		}
		foreach (DoorInfo di in DoorsToAdd)
		{
			if (di.GetDoor(_ship) != null)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Whether the update only rebuilds destroyed parts and doors, repairs, and hires crew.
	/// </summary>
	public bool IsRepairOnly()
	{
		if (HasBlueprintModifications || PartsToRemove.Count > 0 || DoorsToRemove.Count > 0
			|| CrewToHireOrFire < 0 || CrewIDsToFire.Count > 0)
			return false;
		foreach (PartInfo pi in PartsToAdd)
		{
			if (_ship.DestroyedParts.GetExactPart(pi.Rules, pi.Location, pi.Rotation) == null)
				return false;
		}
		foreach (DoorInfo di in DoorsToAdd)
		{
			if (_ship.DestroyedDoors.GetExactDoor(di.Rules, di.Location) == null)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Whether the plan stays valid with this update: it is applied to the plan, the plan's
	/// validity checked, and the plan put back, with the same planned parts and doors (which the
	/// player may hold selected). <paramref name="reasons"/> gathers why the parts made invalid are.
	/// </summary>
	public bool TestValidity(out InvalidReasons reasons)
	{
		reasons = InvalidReasons.None;
		if (!HasBlueprintModifications)
			return true;
		if (!CanApplyBlueprints())
		{
			reasons |= InvalidReasons.NotAllowed;
			return false;
		}

		using var invalidBefore = TempHashSet<PartInfo>.Alloc();
		_ship.BlueprintParts.FlagAllForValidityUpdate();
		_ship.BlueprintParts.UpdateValidity();
		foreach (BlueprintPart part in _ship.BlueprintParts.InvalidParts)
			invalidBefore.Add(part);

		using var takenParts = TempDictionary<PartInfo, BlueprintPart>.Alloc();
		using var takenDoors = TempDictionary<DoorInfo, BlueprintDoor>.Alloc();
		ApplyBlueprints(takenParts, takenDoors, false);
		try
		{
			_ship.BlueprintParts.UpdateValidity();
			foreach (BlueprintPart part in _ship.BlueprintParts.InvalidParts)
			{
				if (!invalidBefore.Contains(part))
					reasons |= part.InvalidReasons;
			}
		}
		finally
		{
			using ShipUpdateInfo reversed = Reverse();
			reversed.ApplyBlueprints(takenParts, takenDoors, false);
			_ship.BlueprintParts.UpdateValidity();
		}
		return reasons == InvalidReasons.None;
	}

	/// <summary>
	/// Whether the parts this update builds have room: none is blocked (see
	/// <see cref="TestBlockage(Ship, IntRect, bool)"/>).
	/// </summary>
	public bool TestBlockage(bool destroyBlocking)
	{
		foreach (PartInfo pi in PartsToAdd)
		{
			if (TestBlockage(_ship, pi.Rect, destroyBlocking))
				return false;
		}
		return true;
	}

	/// <summary>
	/// Whether building on <paramref name="rect"/> (cells of <paramref name="ship"/>) is blocked:
	/// another ship of the simulation lies there. Crew and loose objects are not blockers (with
	/// <paramref name="destroyBlocking"/> they would be cleared away); a ship outside a simulation
	/// is never blocked.
	/// </summary>
	public static bool TestBlockage(Ship ship, IntRect rect, bool destroyBlocking)
	{
		if (ship == null) throw new ArgumentNullException(nameof(ship));
		if (ship.Sim == null)
			return false;
		Vector2 worldLoc = ship.TransformPointToWorld(new Vector2(rect.Left, rect.Top));
		var worldRect = new RotRect(worldLoc, rect.Width, rect.Height, ship.WorldRotation);
		return ship.Sim.Ships.HasIntersectingWith(worldRect, true, false, s => s != ship);
	}
	#endregion

	#region Costs
	/// <summary>
	/// What the physical changes cost: parts and doors built (a rules type just sold is bought back
	/// at the mode's sale price), minus refunds for those removed, plus repairs and hired crew,
	/// minus the refund for fired crew.
	/// </summary>
	public int GetTotalPhysicalCost()
	{
		int total = 0;
		var mode = _ship.Sim?.Mode;
		int price(int cost) => mode?.GetSaleRefund(cost) ?? cost;

		using (var partCounts = TempDictionary<PartRules, int>.Alloc())
		using (var doorCounts = TempDictionary<DoorRules, int>.Alloc())
		{
			_ship.Parts.GetDiscounts(partCounts);
			_ship.Doors.GetDiscounts(doorCounts);

			foreach (DoorInfo door in DoorsToRemove)
			{
				if (door.Rules.IsHole) continue;
				total -= doorCounts.AddCount(door.Rules, 1) <= 0 ? door.Rules.Cost : price(door.Rules.Cost);
			}
			foreach (PartInfo part in PartsToRemove)
			{
				Part instance = part.GetPart(_ship);
				if (instance == null || instance.SpawnedFromDestroyed) continue;
				total -= partCounts.AddCount(part.Rules, 1) <= 0 ? part.Rules.Cost : price(part.Rules.Cost);
				total += instance.CostToRepair;
			}
			foreach (PartInfo part in PartsToAdd)
				total += partCounts.AddCount(part.Rules, -1) >= 0 ? price(part.Rules.Cost) : part.Rules.Cost;
			foreach (DoorInfo door in DoorsToAdd)
				total += doorCounts.AddCount(door.Rules, -1) >= 0 ? price(door.Rules.Cost) : door.Rules.Cost;
		}
		foreach (PartInfo part in PartsToRepair)
			total += part.GetPart(_ship)?.CostToRepair ?? 0;

		var crewRules = GameApp.Rules.Crew;
		if (CrewToHireOrFire > 0)
			total += CrewToHireOrFire * crewRules.CostPerCrew;
		else
			total += CrewToHireOrFire * crewRules.RefundPerCrewman;
		total -= CrewIDsToFire.Count * crewRules.RefundPerCrewman;
		return total;
	}

	/// <summary>
	/// What the plan's change is worth: parts and doors planned, minus those taken out, with one
	/// crew member's cost for each place of crew capacity.
	/// </summary>
	public int GetTotalBlueprintCost()
	{
		int costPerCrew = GameApp.Rules.Crew.CostPerCrew;
		int total = 0;
		foreach (PartInfo part in BlueprintPartsToAdd)
			total += part.Rules.Cost + part.Rules.CrewCapacity * costPerCrew;
		foreach (PartInfo part in BlueprintPartsToRemove)
			total -= part.Rules.Cost + part.Rules.CrewCapacity * costPerCrew;
		foreach (DoorInfo door in BlueprintDoorsToAdd)
			total += door.Rules.Cost;
		foreach (DoorInfo door in BlueprintDoorsToRemove)
			total -= door.Rules.Cost;
		return total;
	}
	#endregion

	#region Applying
	public void Apply(bool destroyBlocking = false, IDictionary<PartInfo, BlueprintPart> tempPartsByInfo = null,
		IDictionary<DoorInfo, BlueprintDoor> tempDoorsByInfo = null)
	{
		ApplyBlueprints(tempPartsByInfo, tempDoorsByInfo);
		ApplyPhysical(destroyBlocking);
	}

	/// <summary>
	/// Changes the plan. Planned parts and doors taken out are kept in
	/// <paramref name="tempPartsByInfo"/> / <paramref name="tempDoorsByInfo"/> when given, and
	/// planned again from there (so undoing and redoing local updates keeps the same objects).
	/// <paramref name="markUnsaved"/> marks the ship's design as changed.
	/// </summary>
	public void ApplyBlueprints(IDictionary<PartInfo, BlueprintPart> tempPartsByInfo = null,
		IDictionary<DoorInfo, BlueprintDoor> tempDoorsByInfo = null, bool markUnsaved = true)
	{
		foreach (DoorInfo di in BlueprintDoorsToRemove)
		{
			BlueprintDoor door = di.GetBlueprintDoor(_ship);
			if (door == null) continue;
			_ship.BlueprintDoors.RemoveBlueprintDoor(door);
			if (tempDoorsByInfo != null) tempDoorsByInfo[di] = door;
		}
		foreach (PartInfo pi in BlueprintPartsToRemove)
		{
			BlueprintPart part = pi.GetBlueprintPart(_ship);
			if (part == null) continue;
			_ship.BlueprintParts.RemoveBlueprintPart(part);
			if (tempPartsByInfo != null) tempPartsByInfo[pi] = part;
		}
		foreach (PartInfo pi in BlueprintPartsToAdd)
		{
			if (pi.GetBlueprintPart(_ship) != null) continue;
			if (tempPartsByInfo != null && tempPartsByInfo.Remove(pi, out BlueprintPart part))
				_ship.BlueprintParts.AddBlueprintPart(part);
			else
				_ship.BlueprintParts.CreateBlueprintPart(pi.Rules, pi.Location, pi.Rotation);
		}
		foreach (DoorInfo di in BlueprintDoorsToAdd)
		{
			if (di.GetBlueprintDoor(_ship) != null) continue;
			// The plan may hold a door its parts would not allow yet (the parts come in the same
			// update), so the door is forced in.
			if (tempDoorsByInfo != null && tempDoorsByInfo.Remove(di, out BlueprintDoor door))
				_ship.BlueprintDoors.AddBlueprintDoor(door, true);
			else
				_ship.BlueprintDoors.CreateBlueprintDoor(di.Rules, di.Location, true);
		}
		if (markUnsaved && HasBlueprintModifications)
			_ship.Metadata.HasUnsavedChanges = true;
	}

	/// <summary>
	/// Builds, removes and repairs, then hires and fires crew. Removed parts take their doors and
	/// move their crew back to their sources. Each part or door sold is one of its rules that can
	/// be bought back at the sale price until the ship's next FTL jump (the ship's discounts, as
	/// <see cref="GetTotalPhysicalCost"/> prices them); one built takes up such a sale.
	/// </summary>
	public void ApplyPhysical(bool destroyBlocking = false)
	{
		using var partCounts = TempDictionary<PartRules, int>.Alloc();
		using var doorCounts = TempDictionary<DoorRules, int>.Alloc();
		_ship.Parts.GetDiscounts(partCounts);
		_ship.Doors.GetDiscounts(doorCounts);
		foreach (DoorInfo di in DoorsToRemove)
		{
			Door door = di.GetDoor(_ship);
			if (door == null) continue;
			if (!di.Rules.IsHole)
			{
				_ship.Doors.AddDiscount(di.Rules);
				doorCounts.AddCount(di.Rules, 1);
			}
			_ship.Doors.RemoveDoor(door, false);
		}
		foreach (PartInfo pi in PartsToRemove)
		{
			Part part = pi.GetPart(_ship);
			if (part == null) continue;
			if (!part.SpawnedFromDestroyed)
			{
				_ship.Parts.AddDiscount(pi.Rules);
				partCounts.AddCount(pi.Rules, 1);
			}
			_ship.Parts.RemovePart(part, false, true, false, true);
		}
		foreach (PartInfo pi in PartsToAdd)
		{
			if (pi.GetPart(_ship) != null) continue;
			DestroyedPart destroyed = _ship.DestroyedParts.GetExactPart(pi.Rules, pi.Location, pi.Rotation);
			if (destroyed != null)
				_ship.DestroyedParts.RemoveDestroyedPart(destroyed);
			if (partCounts.GetValueOrDefault(pi.Rules) > 0)
			{
				_ship.Parts.RemoveDiscount(pi.Rules);
				partCounts.AddCount(pi.Rules, -1);
			}
			_ship.Parts.CreatePart(pi.Rules, pi.Location, pi.Rotation, spawnedFromDestroyed: false);
		}
		foreach (DoorInfo di in DoorsToAdd)
		{
			if (di.GetDoor(_ship) != null) continue;
			DestroyedDoor destroyed = _ship.DestroyedDoors.GetExactDoor(di.Rules, di.Location);
			if (destroyed != null)
				_ship.DestroyedDoors.RemoveDestroyedDoor(destroyed);
			if (doorCounts.GetValueOrDefault(di.Rules) > 0)
			{
				_ship.Doors.RemoveDiscount(di.Rules);
				doorCounts.AddCount(di.Rules, -1);
			}
			_ship.Doors.CreateDoor(di.Rules, di.Location);
		}
		foreach (PartInfo pi in PartsToRepair)
		{
			Part part = pi.GetPart(_ship);
			if (part != null)
				part.Health = part.Rules.MaxHealth;
		}

		HireAndFireCrew();
	}

	/// <summary>
	/// Queues the builds, removals and repairs on the ship's construction manager for its crew to
	/// carry out, then hires and fires crew as <see cref="ApplyPhysical"/> does.
	/// </summary>
	public void QueuePhysical(bool allowPartialConstruction)
	{
		var manager = _ship.ConstructionManager;
		foreach (DoorInfo di in DoorsToRemove)
			manager.QueueDeconstructDoor(di);
		foreach (PartInfo pi in PartsToRemove)
			manager.QueueDeconstructPart(pi);
		foreach (PartInfo pi in PartsToAdd)
			manager.QueueConstructPart(pi, false, allowPartialConstruction);
		foreach (DoorInfo di in DoorsToAdd)
			manager.QueueConstructDoor(di, false, allowPartialConstruction);
		foreach (PartInfo pi in PartsToRepair)
		{
			Part part = pi.GetPart(_ship);
			if (part != null && !manager.IsRepairQueued(part))
				manager.QueueRepairPart(part, allowPartialConstruction);
		}

		HireAndFireCrew();
	}

	/// <summary>
	/// Fires the crew named to fire, then hires or fires <see cref="CrewToHireOrFire"/> more.
	/// </summary>
	private void HireAndFireCrew()
	{
		foreach (ObjectID id in CrewIDsToFire)
			_ship.Crew.Assigned.FirstOrDefault(c => c.UniqueID == id)?.Delete(false);
		if (CrewToHireOrFire > 0)
			_ship.Crew.CreateCrewsAtRandomParts(CrewToHireOrFire);
		else if (CrewToHireOrFire < 0)
			_ship.Crew.DeleteRandomAssigned(-CrewToHireOrFire);
	}
	#endregion

	#region Destruction
	protected override void Destroy()
	{
		Clear();
		_ship = null;
		ObjectPool<ShipUpdateInfo>.Recycle(this);
	}
	#endregion
}
