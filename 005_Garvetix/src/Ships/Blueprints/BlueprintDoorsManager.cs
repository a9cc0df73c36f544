/*
 * Keeps the ship's planned doors, tracks which of them have a built door with the same rules and
 * location, and works out whether each planned door is valid. Adding, removing, matching and
 * unmatching set a dirty flag. The scene update calls UpdateValidity, which recomputes only while
 * that flag is set. A planned door is matched against the built doors as soon as it is added. Once
 * the ship's components exist, matching also follows built doors as they are added or removed.
 */
using Garvetix.Ships.Doors;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Blueprints {
	using StdDoorLoc = DoorLocation;

	class BlueprintDoorsManager : CommonBaseDoorsManager<BlueprintDoor, BlueprintPart> {
		/// <summary>
		/// Called here through casts to tell a planned door whether a built door currently matches
		/// it.
		/// </summary>
		public interface IBlueprintDoorMembers {
			void OnMatched(Door matchingDoor);
			void OnUnmatched();
		}

		public event Action<BlueprintDoor> DoorMatched;
		public event Action<BlueprintDoor> DoorUnmatched;

		public bool IsValid { get; private set; }
		/// <summary>
		/// True only when both sides agree. No planned door lacks a built one, and the ship's
		/// physical door manager reports no built door without a plan.
		/// </summary>
		public bool MatchesPhysical => _unmatchedDoors.Count == 0 && Ship.Doors.UnmatchedDoors.Count == 0;
		public ICollection<BlueprintDoor> InvalidDoors { get; }
		public ICollection<BlueprintDoor> UnmatchedDoors { get; }

		readonly HashSet<BlueprintDoor> _invalidDoors = new HashSet<BlueprintDoor>();
		readonly HashSet<BlueprintDoor> _unmatchedDoors = new HashSet<BlueprintDoor>();

		/// <summary>
		/// Set by every change that can alter door validity, and cleared only by UpdateValidity or
		/// ForceValidity.
		/// </summary>
		bool _needsValidityCheck;

		public BlueprintDoorsManager(Ship ship) : base(ship.BlueprintParts) {
			UpdateBucket = 1;

			InvalidDoors = _invalidDoors.AsReadOnly();
			UnmatchedDoors = _unmatchedDoors.AsReadOnly();

			// An empty plan counts as valid until the first check.
			IsValid = true;

			// Built doors are watched only once the ship has created its components. The base
			// class's door-add and door-remove events drive matching for planned doors.
			ship.ComponentsCreated += OnShipComponentsCreated;
			DoorAdded += OnBlueprintDoorAdded;
			DoorRemoving += OnBlueprintDoorRemoving;
		}



		public void WriteTo(GenericSerialWriter writer) {
			if(writer == null) throw new ArgumentNullException(nameof(writer));
			writer.WriteToPath("BlueprintDoors", GetSaveData());
		}

		public void ReadFrom(GenericSerialReader reader) {
			if(reader == null) throw new ArgumentNullException(nameof(reader));
			var saveData = reader.ReadFromPath<DoorSaveData[]>("BlueprintDoors");
			// Saved doors are placed at their saved cells, with a zero offset.
			LoadSaveData(saveData, default);
			// This also covers an empty save, where no door is added and so nothing else would set
			// the flag.
			_needsValidityCheck = true;
		}

		/// <summary>
		/// Plans the doors of <paramref name="saveData"/>, each moved by <paramref name="offset"/> (a
		/// door saved without a type is the ship's default door); they are forced in, as the saved
		/// parts may not all be planned yet.
		/// </summary>
		public void LoadSaveData(DoorSaveData[] saveData, IntVector2 offset) {
			if(saveData == null) throw new ArgumentNullException(nameof(saveData));
			foreach(var dsd in saveData) {
				// Example: with offset (2, 0), a door saved at cell (3, 5) is planned at (5, 5)
				// and keeps its orientation.
				CreateBlueprintDoor(dsd.ID is { } id ? Ship.Rules.DoorsByID[id] : Ship.Rules.DefaultDoor, new DoorLocation(dsd.Location.Cell + offset, dsd.Location.Orientation), true);
			}
		}

		public BlueprintDoor CreateBlueprintDoor(DoorRules rules, DoorLocation loc, bool force = false) {
			var door = new BlueprintDoor(rules, loc);
			AddBlueprintDoor(door, force);
			return door;
		}

		public void AddBlueprintDoor(BlueprintDoor door, bool force = false) {
			if(door == null) throw new ArgumentNullException(nameof(door));
			// Unless forced, the location must pass CanAddDoorAt.
			if(!force && !CanAddDoorAt(door.Location)) {
				throw new InvalidOperationException("Attempting to build a door to a non-allowed location.");
			}
			AddDoor(door);
			_needsValidityCheck = true;
		}

		public void RemoveBlueprintDoor(BlueprintDoor door) {
			RemoveDoor(door);
			_needsValidityCheck = true;
		}

		public void Clear() {
			// Removes one door at a time until none remain. Each removal goes through
			// RemoveBlueprintDoor, so the unmatched set and the validity flag stay in step.
			while(Count > 0) {
				RemoveBlueprintDoor(GetAnyDoor());
			}
		}



		/// <summary>
		/// Finds the planned door with the same rules and location as the built door; callers treat
		/// null as no match.
		/// </summary>
		public BlueprintDoor GetMatchingBlueprintDoor(Door door) {
			return GetExactDoor(door.Rules, door.Location);
		}

		/// <summary>
		/// Has every planned door checked again at the next <see cref="UpdateValidity"/>, for a
		/// change that can make doors valid or invalid without any being added or removed.
		/// </summary>
		public void FlagAllForValidityUpdate() => _needsValidityCheck = true;

		/// <summary>
		/// Recomputes only when a door was added, removed, matched or unmatched since the last
		/// check; otherwise returns the cached result.
		/// </summary>
		public bool UpdateValidity() {
			if(_needsValidityCheck) {
				// Starts as valid and ands in each door, so a single invalid door makes the whole
				// plan invalid, and every invalid door is collected.
				IsValid = true;
				_invalidDoors.Clear();

				foreach(var blueprintDoor in this) {
					blueprintDoor.IsValid = IsExistingDoorValid(blueprintDoor);
					if(!blueprintDoor.IsValid) {
						_invalidDoors.Add(blueprintDoor);
					}
					IsValid &= blueprintDoor.IsValid;
				}

				_needsValidityCheck = false;
			}

			return IsValid;
		}

		/// <summary>
		/// Overrides every door's validity and clears the pending check, so the forced state holds
		/// until the next add, remove, match or unmatch.
		/// </summary>
		public void ForceValidity(bool valid) {
			// Keeps the invalid set in step with the flag forced onto each door.
			foreach(BlueprintDoor door in this) {
				door.IsValid = valid;
				if(valid) {
					_invalidDoors.Remove(door);
				} else {
					_invalidDoors.Add(door);
				}
			}
			IsValid = valid;
			_needsValidityCheck = false;
		}

		public bool IsExistingDoorValid(BlueprintDoor door) {
			if(door == null) throw new ArgumentNullException(nameof(door));
			if(!HasDoor(door)) throw new InvalidOperationException("Doors manager does not contain the specified door.");

			// A buildable door is always valid. A non-buildable one is valid only while a built
			// door matches it.
			if(door.Rules.IsBuildable) return true;

			return door.MatchingPhysicalDoor != null;
		}

		/// <summary>
		/// For each planned part, walks its top edge as horizontal door spots and its left edge as
		/// vertical ones, yielding the spots that pass CanAddDoorAt. Example: a part with Left 2,
		/// Right 5 and Top 1 tries horizontal doors at (2,1), (3,1) and (4,1).
		/// </summary>
		public IEnumerable<DoorLocation> GetAllValidDoorLocations() {
			foreach(var blueprintPart in Ship.BlueprintParts) {
				var rect = blueprintPart.Rect;

				for(int x = rect.Left; x < rect.Right; x++) {
					var loc = new StdDoorLoc(new IntVector2(x, rect.Top), DoorOrientation.Horizontal);
					if(CanAddDoorAt(loc)) {
						yield return loc;
					}
				}

				for(int y = rect.Top; y < rect.Bottom; y++) {
					var loc = new StdDoorLoc(new IntVector2(rect.Left, y), DoorOrientation.Vertical);
					if(CanAddDoorAt(loc)) {
						yield return loc;
					}
				}
			}
		}



		protected override void Update(SceneRoot root) {
			// Runs on every scene update; the dirty flag keeps it cheap when nothing has changed.
			UpdateValidity();
		}

		void OnShipComponentsCreated(object sender, EventArgs e) {
			Ship.Doors.DoorAdded += OnPhysicalDoorAdded;
			Ship.Doors.DoorRemoving += OnPhysicalDoorRemoving;
		}

		void OnPhysicalDoorAdded(Door door) {
			var blueprintDoor = GetMatchingBlueprintDoor(door);
			if(blueprintDoor != null) {
				// The door leaves the unmatched set before the callback and the event run, so
				// handlers already see it as matched.
				_unmatchedDoors.Remove(blueprintDoor);
				((IBlueprintDoorMembers)blueprintDoor).OnMatched(door);
				_needsValidityCheck = true;
				DoorMatched?.Invoke(blueprintDoor);
			}
		}

		void OnPhysicalDoorRemoving(Door door) {
			var blueprintDoor = GetMatchingBlueprintDoor(door);
			if(blueprintDoor != null) {
				// The door joins the unmatched set before the callback and the event run, so
				// handlers already see it as unmatched.
				_unmatchedDoors.Add(blueprintDoor);
				_needsValidityCheck = true;
				((IBlueprintDoorMembers)blueprintDoor).OnUnmatched();
				DoorUnmatched?.Invoke(blueprintDoor);
			}
		}

		void OnBlueprintDoorAdded(BlueprintDoor blueprintDoor) {
			// A new planned door is checked against the built doors at once, because a door that
			// is already built raises no further add event.
			var matchingDoor = Ship.Doors.GetMatchingDoor(blueprintDoor);
			if(matchingDoor == null) {
				_unmatchedDoors.Add(blueprintDoor);
				((IBlueprintDoorMembers)blueprintDoor).OnUnmatched();
				DoorUnmatched?.Invoke(blueprintDoor);
			} else {
				((IBlueprintDoorMembers)blueprintDoor).OnMatched(matchingDoor);
				DoorMatched?.Invoke(blueprintDoor);
			}
		}

		void OnBlueprintDoorRemoving(BlueprintDoor blueprintDoor) {
			// Drops a removed door from the unmatched set, so it cannot keep MatchesPhysical
			// false.
			_unmatchedDoors.Remove(blueprintDoor);
		}

	}

}
