namespace Garvetix.Ships.Parts;

using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

internal class PartsManager : CommonBasePartsManager<Part>
{
	/// <summary>
	/// Raised when a part is added that was defined on the ship's blueprint.
	/// </summary>
	public event Action<Part> PartMatched;

	/// <summary>
	/// Raised when a part is removed that was defined on the ship's blueprint.
	/// </summary>
	public event Action<Part> PartUnmatched;

	/// <summary>
	/// Raised when a part is damaged (health is less than max).
	/// </summary>
	public event Action<Part> DamagedPartAdded;

	/// <summary>
	/// Raised when a damaged part is repaired (health is equal to max).
	/// </summary>
	public event Action<Part> DamagedPartRemoved;

	/// <summary>
	/// All parts that are damaged (health is less than max).
	/// </summary>
	public ICollection<Part> DamagedParts { get; }

	/// <summary>
	/// The damaged parts a repair can mend: those not left from wreckage.
	/// </summary>
	public IEnumerable<Part> DamagedRepairableParts => _damagedParts.Where(p => !p.SpawnedFromDestroyed);

	/// <summary>
	/// All parts that are not on the ship's blueprint.
	/// </summary>
	public ICollection<Part> UnmatchedParts { get; }

	/// <summary>
	/// Whether every part on the ship matches the blueprint and every blueprint part
	/// matches a part on the ship.
	/// </summary>
	public bool MatchesBlueprints
		=> _unmatchedParts.Count == 0 && Ship.BlueprintParts.UnmatchedParts.Count == 0;

	/// <summary>
	/// The number of parts whose health type is operational.
	/// </summary>
	public int OperationalCount { get; private set; }

	/// <summary>
	/// The number of parts whose health type is structural.
	/// </summary>
	public int StructuralCount { get; private set; }

	private readonly HashSet<Part> _damagedParts = [];
	private readonly HashSet<Part> _unmatchedParts = [];

	private readonly
		Dictionary<BuffType, BuffManager<PartBuffProvider, Part>> _buffManagers = [];

	private readonly Dictionary<IntVector2, Action<Part>> _cellAddHandlers = [];
	private readonly Dictionary<IntVector2, Action<Part>> _cellRemoveHandlers = [];

	private readonly Dictionary<PartRules, int> _discounts = new();

	private readonly SortedDictionary<int, Action<SceneRoot>> _updateCallbacks = new();
	private readonly SortedDictionary<int, Action<FixedUpdater, SceneRoot>> _fixedUpdateCallbacks = new();

	private Time _lastFullRefundTime = Time.MinValue;

	public PartsManager(Ship ship)
	{
		if (ship is null)
		{
			throw new ArgumentNullException(nameof(ship));
		}

		FixedUpdateBucket = -5;
		UpdateBucket = 2;

		DamagedParts = _damagedParts.AsReadOnly();
		UnmatchedParts = _unmatchedParts.AsReadOnly();

		ship.ComponentsCreated += this.OnShipComponentsCreated;
		PartAdded += this.OnPhysicalPartAdded;
		PartRemoving += this.OnPhysicalPartRemoving;
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		Count.GetIntegrityHash(iHash);
		if (BoundingCircle is { } circle)
		{
			circle.Center.GetIntegrityHash(iHash);
			circle.Radius.GetIntegrityHash(iHash);
		}

		Mass.GetIntegrityHash(iHash);
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer is null)
		{
			throw new ArgumentNullException(nameof(writer));
		}
		writer.WriteToPath("Parts", new List<Part>(this));
		using TempDictionary<ID<PartRules>, int> discounts = TempDictionary<ID<PartRules>, int>.Alloc();
		foreach (KeyValuePair<PartRules, int> kvp in _discounts)
		{
			discounts.Add(kvp.Key.ID, kvp.Value);
		}
		writer.WriteToPath("DiscountCounts", discounts);
		writer.WriteToPath("LastFullRefundTime", _lastFullRefundTime);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader is null)
		{
			throw new ArgumentNullException(nameof(reader));
		}

		Part[] parts = reader.ReadFromPath<Part[]>("Parts");
		// Parts are sorted with CompareParts before being added, so loading adds them in a fixed
		// order regardless of how they were stored; add handlers, weapon targets and supplier
		// links are rebuilt in that same order.
		Array.Sort(parts, CompareParts);
		foreach (Part part in parts)
		{
			AddPart(part);
		}

		if (reader.HasValueAt("DiscountCounts"))
		{
			using TempDictionary<ID<PartRules>, int> discounts =
				TempDictionary<ID<PartRules>, int>.Alloc();
			reader.ReadContentFromPath("DiscountCounts", discounts);
			foreach (KeyValuePair<ID<PartRules>, int> kvp in discounts)
			{
				// Unknown part IDs are skipped rather than treated as an error.
				if (!Ship.Rules.PartsByID.TryGetValue(kvp.Key, out var rules))
				{
					continue;
				}
				// Counts for the same rules are summed, so a rules ID that appears more than once
				// in the saved data adds to one entry instead of replacing it.
				_discounts.TryGetValue(rules, out var totalDiscounts);
				_discounts[rules] = totalDiscounts + kvp.Value;
			}
		}
		if (reader.HasValueAt("LastFullRefundTime"))
		{
			_lastFullRefundTime = reader.ReadFromPath<Time>("LastFullRefundTime");
		}
	}

	public Part CreatePart(
		PartRules rules,
		IntVector2 loc,
		int rot,
		bool spawnedFromDestroyed,
		bool defaultToMinHealth = false)
	{
		if (rules is null)
		{
			throw new ArgumentNullException(nameof(rules));
		}
		Part part = new Part(
			rules,
			loc,
			rot,
			spawnedFromDestroyed,
			defaultToMinHealth,
			false);
		this.AddPart(part);
		return part;
	}

	/// <summary>
	/// A new part of <paramref name="rules"/> added at <paramref name="location"/> and
	/// <paramref name="rotation"/>, as construction makes it: built by the player when
	/// <paramref name="isHumanPlayerShip"/>, and when <paramref name="isUnderConstruction"/> marked
	/// under construction and starting at 1 health, which the building adds to. Parts never flip
	/// (<paramref name="flipX"/>), and an underlying part or one made from a blueprint
	/// (<paramref name="isUnderlying"/>, <paramref name="fromBlueprints"/>) is made like any other.
	/// </summary>
	public Part CreatePart(
		PartRules rules,
		IntVector2 location,
		int rotation,
		bool flipX,
		bool isUnderlying = false,
		bool isHumanPlayerShip = false,
		bool fromBlueprints = false,
		bool isUnderConstruction = false)
	{
		if (rules is null)
		{
			throw new ArgumentNullException(nameof(rules));
		}
		Part part = new Part(rules, location, rotation, false, defaultToMinHealth: isUnderConstruction);
		if (isHumanPlayerShip)
		{
			part.Flags |= PartFlags.BuiltByPlayer;
		}
		if (isUnderConstruction)
		{
			part.Flags |= PartFlags.UnderConstruction;
			// The health still to be built counts as salvage damage, which the building moves into
			// health (PartConstructionTracker.DoConstruction), and the tracker records the progress.
			part.SalvageDamage = rules.MaxHealth;
			part.AddComponent(new Construction.PartConstructionTracker(rules));
		}
		this.AddPart(part);
		return part;
	}

	public void AddPart(Part part)
	{
		if (part is null)
		{
			throw new ArgumentNullException(nameof(part));
		}

		this.AddPart(
			part,
			() =>
			{
				// A part may arrive already damaged, for example from a save or as wreckage below
				// max health. It is put into _damagedParts here because no HealthChanged event
				// will report that starting damage.
				if (part.DamageFraction > 0f)
				{
					_damagedParts.Add(part);
					this.DamagedPartAdded?.Invoke(part);
				}
				part.HealthChanged += this.OnPartHealthChanged;
				part.Destroyed += this.OnPartDestroyed;
			});

		// These counts go down by the same amounts in RemovePart. A new HealthType must be handled
		// in both places or it will throw.
		switch (part.Rules.HealthType)
		{
			case HealthType.Operational:
				OperationalCount += 1;
				break;
			case HealthType.Structural:
				StructuralCount += 1;
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}

		using TempList<ShipCrew> crewHere = TempList<ShipCrew>.Alloc();
		// The crew are copied to a temp list first, because UpdateCurrentPart may change the
		// collection that GetCrewAt reads from.
		crewHere.AddRange(Ship.Crew.GetCrewAt(part.Rect));
		for (int k = 0; k < crewHere.Count; k += 1)
		{
			crewHere[k].UpdateCurrentPart();
		}

		var rect = part.Rect;
		for (int pcy = rect.Top; pcy < rect.Bottom; pcy += 1)
		{
			for (int pcx = rect.Left; pcx < rect.Right; pcx += 1)
			{
				var cell = new IntVector2(pcx, pcy);
				if (_cellAddHandlers.TryGetValue(cell, out var addHandlers))
				{
					addHandlers(part);
				}
			}
		}

		if (
			Ship.Metadata.WeaponSelfTargets.TryGetKeys(
				new PartSaveData(part),
				out var weaponTargets))
		{
			// The saved targets are copied before enqueuing, since enqueuing a target may change
			// the metadata collection being read.
			using var saveTargetsCopy =
				TempList<(PartSaveData, ID<PartComponentRules>)>.Alloc(weaponTargets);
			foreach (var saveTarget in saveTargetsCopy)
			{
				var (targetPartSave, targetComponentID) = saveTarget;
				Part targetPart = this.GetExactPart(targetPartSave, PartRectType.Normal);
				if (targetPart is null)
				{
					continue;
				}
				// A weapon that already has a confirmed target keeps it; the saved self-target is
				// only restored into an empty slot.
				if (!targetPart.TryGetComponent(targetComponentID, out Weapon weapon)
					|| weapon.ExplicitTargets.CurConfirmedTarget is not null
					|| !weapon.Rules.ShouldSaveSelfTargetPartCategories(part))
				{
					continue;
				}
				var target = new WeaponTarget(
					weapon,
					part,
					new CommandID(null, int.MaxValue),
					true);
				weapon.ExplicitTargets.EnqueueTarget(target, false, true);
			}
		}

		if (part.Rules.CanBeCrewSourceTarget && Ship.Metadata.CrewSourceTargets.TryGetKeys(
				new PartSaveData(part), out var sources))
		{
			foreach (var sourcePartSaveData in sources)
			{
				Part? sourcePart = Ship.Parts.GetExactPart(
					sourcePartSaveData,
					PartRectType.Normal);
				if (sourcePart is null)
				{
					continue;
				}
				CrewSource? crewSource = CrewSource.GetOnPart(sourcePart);
				crewSource?.AddPartTarget(part);
			}
		}

		if (part.Rules.CanBeAmmoSupplierForTypes is not null
			&& Ship.Metadata.AmmoSupplierTargets.TryGetValues(
				new PartSaveData(part),
				out var ammoConsumerParts
			))
		{
			foreach (var ammoConsumerPartSaveData in ammoConsumerParts)
			{
				Part? ammoConsumerPart = Ship.Parts.GetExactPart(
					ammoConsumerPartSaveData,
					PartRectType.Normal);
				if (ammoConsumerPart is null)
				{
					continue;
				}
				foreach (var ammoType in part.Rules.CanBeAmmoSupplierForTypes)
				{
					foreach (AmmoConsumer ammoConsumer in AmmoConsumer.GetAllOfTypeOnPart(
								ammoType,
								ammoConsumerPart
							))
					{
						ammoConsumer.AddSupplierTarget(part);
					}
				}
			}
		}
	}

	/// <summary>
	/// Whether <paramref name="part"/>, not yet on the ship, would join its structure: the ship
	/// has no parts yet, or a cell beside the part's physical rect holds a part's physical rect.
	/// </summary>
	public bool IsNewPartContiguous(Part part)
	{
		if (part is null)
		{
			throw new ArgumentNullException(nameof(part));
		}
		if (Count == 0)
		{
			return true;
		}
		return HasPartAdjacentTo(part.PhysicalRect, PartRectType.Physical);
	}

	/// <summary>
	/// The arc that the ship's parts fill as seen from <paramref name="worldPoint"/>: from the
	/// tangent on one side of the convex hull of their physical rects to the tangent on the other.
	/// Null when the ship has no parts or the point is within the hull (the arc would be half a
	/// turn or more).
	/// </summary>
	public Arc? GetConvexHullTangents(Vector2 worldPoint)
	{
		if (Count == 0)
		{
			return null;
		}
		Direction toCenter = worldPoint.DirectionTo(Ship.Physics.WorldCenter);
		float min = float.MaxValue;
		float max = float.MinValue;
		foreach (Part part in this)
		{
			IntRect rect = part.PhysicalRect;
			foreach (Vector2 corner in new[] { (Vector2)rect.TopLeft, (Vector2)rect.TopRight, (Vector2)rect.BottomLeft, (Vector2)rect.BottomRight })
			{
				float angle = (float)toCenter.AngleTo(worldPoint.DirectionTo(Ship.Physics.TransformPointToWorld(corner)));
				min = Math.Min(min, angle);
				max = Math.Max(max, angle);
			}
		}
		if (max - min >= MathF.PI)
		{
			return null;
		}
		return new Arc(toCenter + min, (Angle)(max - min));
	}

	/// <summary>
	/// What happens to the crew on a part that is removed.
	/// </summary>
	public enum CrewAction
	{
		/// <summary>The crew stay where they are.</summary>
		None,
		/// <summary>The crew are killed.</summary>
		Kill,
		/// <summary>The crew go back to their source, or leave the ship.</summary>
		Eject,
	}

	public void RemovePart(Part part, CrewAction crewAction, bool destroyed = false, bool removeDoors = false)
		=> this.RemovePart(part, crewAction == CrewAction.Kill, crewAction == CrewAction.Eject, destroyed, removeDoors);

	public void RemovePart(
		Part part,
		bool killCrew,
		bool moveCrew,
		bool destroyed,
		bool removeDoors)
	{
		if (part is null)
		{
			throw new ArgumentNullException(nameof(part));
		}

		// The doors go while the part is still on the ship, which finds them.
		if (removeDoors)
		{
			foreach (Door door in part.GetDoors())
			{
				Ship.Doors.RemoveDoor(door, false);
			}
		}

		this.RemovePart(
			part,
			() =>
			{
				part.HealthChanged -= this.OnPartHealthChanged;
				part.Destroyed -= this.OnPartDestroyed;

				// The DamagedPartRemoved event fires only if the part was actually in the set, so
				// listeners never see a removal without a matching add.
				if (_damagedParts.Remove(part))
				{
					this.DamagedPartRemoved?.Invoke(part);
				}
			});

		switch (part.Rules.HealthType)
		{
			case HealthType.Operational:
				OperationalCount -= 1;
				break;
			case HealthType.Structural:
				StructuralCount -= 1;
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}

		if (killCrew)
		{
			using TempList<ShipCrew> crewHere = TempList<ShipCrew>.Alloc();
			crewHere.AddRange(Ship.Crew.GetCrewAt(part.Rect));
			for (int k = 0; k < crewHere.Count; k += 1)
			{
				crewHere[k].Soul.Kill(DeathCause.LostInSpace);
			}
		}
		else if (moveCrew)
		{
			// Move back to the source or delete.
			using TempList<ShipCrew> crewHere = TempList<ShipCrew>.Alloc();
			crewHere.AddRange(Ship.Crew.GetCrewAt(part.Rect));
			for (int k = 0; k < crewHere.Count; k += 1)
			{
				ShipCrew crewman = crewHere[k];
				// If a crewman cannot go back to the source, it is removed from the ship so it is
				// not left on a cell that no longer exists.
				if (!crewman.Soul.ResetToSource())
				{
					crewman.Soul.Delete(false);
				}
			}
		}
		else
		{
			using TempList<ShipCrew> crewHere = TempList<ShipCrew>.Alloc();
			crewHere.AddRange(Ship.Crew.GetCrewAt(part.Rect));
			for (int k = 0; k < crewHere.Count; k += 1)
			{
				crewHere[k].UpdateCurrentPart();
			}
		}

		if (part.Rules.CanBeCrewSourceTarget)
		{
			CrewSource.RemoveTargetPartFromAllSources(part);
		}

		var rect = part.Rect;
		for (int pcy = rect.Top; pcy < rect.Bottom; pcy += 1)
		{
			for (int pcx = rect.Left; pcx < rect.Right; pcx += 1)
			{
				var cell = new IntVector2(pcx, pcy);
				if (_cellRemoveHandlers.TryGetValue(cell, out var removeHandlers))
				{
					removeHandlers(part);
				}
			}
		}

		// Parts that are themselves wreckage never leave a destroyed-part record, which prevents a
		// chain of records for the same spot.
		if (destroyed && !part.SpawnedFromDestroyed)
		{
			Ship.DestroyedParts.CreateDestroyedPart(
				part.Rules,
				part.Location,
				part.Rotation);
		}
	}

	public void RepairAllParts()
	{
		// Setting health to max raises HealthChanged, which removes the part from _damagedParts;
		// that removal is what ends the loop. If a part stayed damaged at max health, this would
		// never finish.
		while (_damagedParts.Count > 0)
		{
			// The set changes on every pass, so the first element is fetched again each time
			// instead of enumerating the set while it is being modified.
			var part = _damagedParts.First();
			part.Health = part.Rules.MaxHealth;
		}
	}

	public Part GetMatchingPart(BlueprintPart part)
		=> this.GetExactPart(part.Rules, part.Location, part.Rotation, PartRectType.Normal);

	public int GetTotalCostToRepairDamagedParts()
	{
		int cost = 0;
		if (_damagedParts.Count > 0)
		{
			foreach (Part part in _damagedParts)
			{
				if (part.SpawnedFromDestroyed)
				{
					continue;
				}
				cost += part.CostToRepair;
			}
		}
		return cost;
	}

	public void AddDiscount(PartRules part)
	{
		if (part is null)
		{
			throw new ArgumentNullException(nameof(part));
		}
		this.ExpireDiscounts();
		// AddCount adjusts a per-rules counter. RemoveDiscount passes -1, so it relies on an
		// earlier AddDiscount to keep the count from going negative.
		_discounts.AddCount(part, 1);
	}

	public void RemoveDiscount(PartRules part)
	{
		this.ExpireDiscounts();
		_discounts.AddCount(part, -1);
	}

	public void GetDiscounts(IDictionary<PartRules, int> discounts)
	{
		if (discounts is null)
		{
			throw new ArgumentNullException(nameof(discounts));
		}
		this.ExpireDiscounts();

		foreach (KeyValuePair<PartRules, int> kvp in _discounts)
		{
			// IDictionary.Add throws on a key that is already present, so the caller must pass a
			// dictionary that has no entries for these rules.
			discounts.Add(kvp);
		}
	}

	public BuffManager<PartBuffProvider, Part> GetBuffManager(BuffType buffType)
	{
		if (buffType is null)
		{
			throw new ArgumentNullException(nameof(buffType));
		}
		if (!_buffManagers.TryGetValue(buffType, out var manager))
		{
			_buffManagers.Add(buffType, manager = new BuffManager<PartBuffProvider, Part>(buffType));
		}
		return manager;
	}

	public void RegisterCellAddHandler(IntVector2 cell, Action<Part> callback)
	{
		if (callback is null)
		{
			throw new ArgumentNullException(nameof(callback));
		}
		_cellAddHandlers.TryGetValue(cell, out var handlers);
		// Delegate combination starts from null when the cell has no handlers yet. Registering the
		// same callback twice makes it run twice.
		handlers += callback;
		_cellAddHandlers[cell] = handlers;
	}

	public void UnregisterCellAddHandler(IntVector2 cell, Action<Part> callback)
	{
		if (callback is null)
		{
			throw new ArgumentNullException(nameof(callback));
		}
		if (_cellAddHandlers.TryGetValue(cell, out var handlers))
		{
			handlers -= callback;
			// When the last handler is removed, the delegate becomes null, so the cell entry is
			// dropped rather than kept holding null.
			if (handlers is not null)
			{
				_cellAddHandlers[cell] = handlers;
			}
			else
			{
				_cellAddHandlers.Remove(cell);
			}
		}
	}

	public void RegisterCellRemoveHandler(IntVector2 cell, Action<Part> callback)
	{
		if (callback is null)
		{
			throw new ArgumentNullException(nameof(callback));
		}
		_cellRemoveHandlers.TryGetValue(cell, out var handlers);
		handlers += callback;
		_cellRemoveHandlers[cell] = handlers;
	}

	public void UnregisterCellRemoveHandler(IntVector2 cell, Action<Part> callback)
	{
		if (callback is null)
		{
			throw new ArgumentNullException(nameof(callback));
		}
		if (_cellRemoveHandlers.TryGetValue(cell, out var handlers))
		{
			handlers -= callback;
			if (handlers is not null)
			{
				_cellRemoveHandlers[cell] = handlers;
			}
			else
			{
				_cellRemoveHandlers.Remove(cell);
			}
		}
	}

	/// <summary>
	/// Runs <paramref name="callback"/> on every update of the parts, in the order of
	/// <paramref name="priority"/> (lowest first), until it is unregistered.
	/// </summary>
	public void RegisterUpdateCallback(int priority, Action<SceneRoot> callback)
	{
		ArgumentNullException.ThrowIfNull(callback);
		_updateCallbacks.TryGetValue(priority, out var callbacks);
		_updateCallbacks[priority] = callbacks + callback;
	}

	public void UnregisterUpdateCallback(int priority, Action<SceneRoot> callback)
	{
		if (_updateCallbacks.TryGetValue(priority, out var callbacks))
		{
			callbacks -= callback;
			if (callbacks is null)
				_updateCallbacks.Remove(priority);
			else
				_updateCallbacks[priority] = callbacks;
		}
	}

	/// <summary>
	/// Runs <paramref name="callback"/> on every fixed update of the parts, in the order of
	/// <paramref name="priority"/> (lowest first), until it is unregistered.
	/// </summary>
	public void RegisterFixedUpdateCallback(int priority, Action<FixedUpdater, SceneRoot> callback)
	{
		ArgumentNullException.ThrowIfNull(callback);
		_fixedUpdateCallbacks.TryGetValue(priority, out var callbacks);
		_fixedUpdateCallbacks[priority] = callbacks + callback;
	}

	public void UnregisterFixedUpdateCallback(int priority, Action<FixedUpdater, SceneRoot> callback)
	{
		if (_fixedUpdateCallbacks.TryGetValue(priority, out var callbacks))
		{
			callbacks -= callback;
			if (callbacks is null)
				_fixedUpdateCallbacks.Remove(priority);
			else
				_fixedUpdateCallbacks[priority] = callbacks;
		}
	}

	/// <summary>
	/// The part at <paramref name="cell"/>, or null.
	/// </summary>
	public Part? GetPartAtCell(IntVector2 cell) => this[cell, PartRectType.Normal];

	// The callbacks are copied first, as a callback may register or unregister others.
	protected override void Update(SceneRoot root)
	{
		if (_updateCallbacks.Count == 0)
			return;
		using var callbacks = TempList<Action<SceneRoot>>.Alloc(_updateCallbacks.Values);
		foreach (var callback in callbacks)
			callback(root);
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		if (_fixedUpdateCallbacks.Count == 0)
			return;
		using var callbacks = TempList<Action<FixedUpdater, SceneRoot>>.Alloc(_fixedUpdateCallbacks.Values);
		foreach (var callback in callbacks)
			callback(fixedUpdater, root);
	}

	private void OnShipComponentsCreated(object? sender, EventArgs eventArgs)
	{
		// The subscription is made here rather than in the constructor because BlueprintParts is
		// not available until the ship's components exist.
		this.Ship.BlueprintParts.PartAdded += this.OnBlueprintPartAdded;
		this.Ship.BlueprintParts.PartRemoving += this.OnBlueprintPartRemoving;
	}

	private void OnBlueprintPartAdded(BlueprintPart blueprintPart)
	{
		Part? matchingPart = this.GetMatchingPart(blueprintPart);
		if (matchingPart is not null)
		{
			_unmatchedParts.Remove(matchingPart);
			((IPartMembers)matchingPart).OnMatched(blueprintPart);
			this.PartMatched?.Invoke(matchingPart);
		}
	}

	private void OnBlueprintPartRemoving(BlueprintPart blueprintPart)
	{
		Part? matchingPart = this.GetMatchingPart(blueprintPart);
		if (matchingPart is not null)
		{
			_unmatchedParts.Add(matchingPart);
			((IPartMembers)matchingPart).OnUnmatched();
			this.PartUnmatched?.Invoke(matchingPart);
		}
	}

	private void OnPhysicalPartAdded(Part part)
	{
		var blueprintPart = this.Ship.BlueprintParts.GetMatchingBlueprintPart(part);
		if (blueprintPart is null)
		{
			_unmatchedParts.Add(part);
			((IPartMembers)part).OnUnmatched();
			this.PartUnmatched?.Invoke(part);
		}
		else
		{
			((IPartMembers)part).OnMatched(blueprintPart);
			this.PartMatched?.Invoke(part);
		}
	}

	/// <summary>
	/// The removal is unconditional; a part that was not in the set is left unaffected.
	/// </summary>
	private void OnPhysicalPartRemoving(Part part) => _unmatchedParts.Remove(part);

	private void OnPartHealthChanged(Part part, int oldHealth, int newHealth)
	{
		if (part.DamageFraction > 0f)
		{
			// HashSet.Add returns false for a part that is already damaged, so the event fires
			// only on the change from healthy to damaged.
			if (_damagedParts.Add(part))
			{
				this.DamagedPartAdded?.Invoke(part);
			}
		}
		else if (_damagedParts.Remove(part))
		{
			this.DamagedPartRemoved?.Invoke(part);
		}
	}

	private void OnPartDestroyed(object? sender, EventArgs e)
	{
		var part = (Part)sender!;
		// A replacement is spawned only if the part allows it and its rules name at least one
		// wreckage part; a default ID means none is set.
		bool createDestroyedPart =
			!part.SuppressDestroyedPartCreation
			&& (part.Rules.CreatePartWhenDestroyed != default
				|| part.Rules.CreatePartPerTileWhenDestroyed != default);
		// What a finished part was made of is left as nuggets, each unit by the resource's part
		// drop rates (from the destroyed rate to the salvaged one by how much of its health was
		// salvaged), as a storage leaves its resources.
		if (!part.IsUnderConstruction)
		{
			RotRect worldRect = Ship.DetTransformShapeToWorld<Rect>(part.Rect);
			Vector2 velocity = (Ship.Physics.Body?.GetLinearVelocityFromWorldPoint(worldRect.Center)).GetValueOrDefault();
			bool isHumanPlayer = (part.Flags & PartFlags.BuiltByPlayer) != 0 || (Ship.Game?.Mode.IsHumanPlayerIndex(Ship.Metadata.PlayerIndex) ?? false);
			foreach (var (resourceType, quantity) in part.Rules.ResourcesMinusUnderlying)
			{
				Ship.Sim!.Nuggets.DropNuggets(resourceType, quantity, worldRect, NuggetDropSource.Part, part.SalvageFraction, true, isHumanPlayer, Ship, velocity);
			}
		}
		// Crew are killed only when no replacement part is spawned; when wreckage takes the part's
		// place, the crew stay and are updated onto the new part.
		this.RemovePart(part, !createDestroyedPart, false, true, false);

		if (createDestroyedPart)
		{
			if (part.Rules.CreatePartWhenDestroyed != default)
			{
				if (!this.Ship.Rules.PartsByID.TryGetValue(
						part.Rules.CreatePartWhenDestroyed,
						out var partRules))
				{
					throw new InvalidOperationException(
						$"Part '{part.Rules.ID}' has CreatePartWhenDestroyed '{part.Rules.CreatePartWhenDestroyed}' which does not exist.");
				}
				// Wreckage that cannot rotate is always placed at rotation 0 so its footprint
				// stays valid.
				int rot = partRules.IsRotateable ? part.Rotation : 0;
				// The wreckage health is a fraction of the wreckage's own max health, truncated
				// toward zero. For example, max 1000 with fraction 0.25 gives 250, and max 3 with
				// fraction 0.5 gives 1.
				int health = (int)(partRules.MaxHealth * part.Rules.DestroyedPartHealthFraction);
				var newPart = this.CreatePart(partRules, part.Location, rot, spawnedFromDestroyed: true);
				newPart.Health = health;
			}
			else if (part.Rules.CreatePartPerTileWhenDestroyed != default)
			{
				if (!this.Ship.Rules.PartsByID.TryGetValue(
						part.Rules.CreatePartPerTileWhenDestroyed,
						out var partRules))
				{
					throw new InvalidOperationException(
						$"Part '{part.Rules.ID}' has CreatePartPerTileWhenDestroyed '{part.Rules.CreatePartPerTileWhenDestroyed}' which does not exist.");
				}
				int rot = partRules.IsRotateable ? part.Rotation : 0;
				int health = (int)(partRules.MaxHealth * part.Rules.DestroyedPartHealthFraction);
				// One single-cell wreckage part is created for each cell of the physical rect.
				// Each is created with spawnedFromDestroyed set, so destroying it never spawns
				// more wreckage.
				foreach (IntVector2 cell in part.PhysicalRect)
				{
					var newPart = this.CreatePart(partRules, cell, rot, spawnedFromDestroyed: true);
					newPart.Health = health;
				}
			}

			if (part.Rules.CreatePassableHolesWhenDestroyed)
			{
				var rect = part.Rect;
				foreach (DoorLocation doorLoc in DoorsManager.GetAllDoorLocationsFor(rect))
				{
					doorLoc.IdentifyCells(rect, out var inner, out var outer);
					var outerPart = this[outer, PartRectType.Normal];
					// A hole door is made only where the neighbour outside is not walled against
					// the destroyed part but is walled against whatever now fills the inner cell,
					// which is usually the wreckage.
					if (outerPart is null || outerPart.IsWalledAgainst(part.Rules, inner, true))
					{
						continue;
					}
					var innerPart = this[inner, PartRectType.Normal];
					if (innerPart is null || !outerPart.IsWalledAgainst(innerPart, inner, true))
					{
						continue;
					}
					if (!this.Ship.Doors.CanAddDoorAt(doorLoc, false))
					{
						continue;
					}
					this.Ship.Doors.CreateDoor(this.Ship.Rules.HoleDoor, doorLoc);
				}
			}
		}

		// Remove doors that are no longer allowed now that the part is gone.
		foreach (DoorLocation doorLoc in DoorsManager.GetAllDoorLocationsFor(part.Rect))
		{
			var door = this.Ship.Doors[doorLoc];
			if (door is null)
			{
				continue;
			}
			var innerPart = this[doorLoc.Cell, PartRectType.Normal];
			var outerPart = this[doorLoc.OppositeCell, PartRectType.Normal];
			if (!PartRules.AllowsDoorBetween(
					doorLoc,
					innerPart?.Rules,
					innerPart?.Location ?? IntVector2.Zero,
					innerPart?.Rotation ?? 0,
					outerPart?.Rules,
					outerPart?.Location ?? IntVector2.Zero,
					outerPart?.Rotation ?? 0))
			{
				this.Ship.Doors.RemoveDoor(door, true);
			}
		}
	}

	private void ExpireDiscounts()
	{
		// A full refund newer than the last one seen clears every discount. Each discount method
		// calls this first, so stale counts are never read or changed.
		if (_lastFullRefundTime < this.Ship.FullRefundTime)
		{
			_discounts.Clear();
			_lastFullRefundTime = this.Ship.FullRefundTime;
		}
	}

	public interface IPartMembers
	{
		void OnMatched(BlueprintPart matchingPart);
		void OnUnmatched();
	}
}
