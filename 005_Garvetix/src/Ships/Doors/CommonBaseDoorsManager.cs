/*
 * Keeps one door per door location for a ship, on top of a parts manager that decides where doors
 * may go. Doors sit in a dictionary keyed by DoorLocation, so the indexer, HasDoorAt, GetExactDoor
 * and point picking are each a single key probe. Subclasses change the set only through AddDoor
 * and RemoveDoor. These keep the dictionary, the ship's component list and TotalMoneyValue in
 * step, raising the "-ing" events before each change and the "-ed" events after it.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Doors
{
	abstract class CommonBaseDoorsManager<TDoor, TPart>
		: ShipComponent, IEnumerable<TDoor>
		where TDoor : CommonBaseDoor
		where TPart : CommonBasePart
	{
		/// <summary>
		/// Keyed by each door's own Location: AddDoor stores a door under door.Location and
		/// RemoveDoor removes by it, so a door's Location must not change while the door is held
		/// here.
		/// </summary>
		readonly Dictionary<DoorLocation, TDoor> _doors = new Dictionary<DoorLocation, TDoor>();
		readonly CommonBasePartsManager<TPart> _parts;

		public event Action<TDoor> DoorAdding;
		public event Action<TDoor> DoorAdded;
		public event Action<TDoor> DoorRemoving;
		public event Action<TDoor> DoorRemoved;
		public event EventHandler<EventArgs> DoorsChanging;
		public event EventHandler<EventArgs> DoorsChanged;

		public int Count => _doors.Count;
		/// <summary>
		/// Running sum of Rules.Cost over the held doors, kept by AddDoor and RemoveDoor.
		/// </summary>
		public int TotalMoneyValue { get; private set; }

		public TDoor this[DoorLocation doorLoc]
		{
			get
			{
				if (_doors.TryGetValue(doorLoc, out var door))
					return door;

				return null;
			}
		}

		protected CommonBaseDoorsManager(CommonBasePartsManager<TPart> parts)
		{
			if (parts == null)
				throw new ArgumentNullException(nameof(parts));

			_parts = parts;
		}

		public bool CanAddDoorAt(DoorLocation doorLoc, bool allowOverwrite = false)
		{
			if (!allowOverwrite && HasDoorAt(doorLoc))
				return false;

			// A door location touches two cells, Cell and OppositeCell; the part covering each, or
			// null for empty space, is looked up so the rules can check both sides.
			var insidePart = _parts[doorLoc.Cell, PartRectType.Normal];
			var outsidePart = _parts[doorLoc.OppositeCell, PartRectType.Normal];

			// A missing part is passed as null rules with zero location and rotation, which leaves
			// the decision for open space to PartRules.AllowsDoorBetween.
			return PartRules.AllowsDoorBetween(doorLoc, insidePart?.Rules, insidePart?.Location ?? IntVector2.Zero, insidePart?.Rotation ?? 0,
			                                   outsidePart?.Rules, outsidePart?.Location ?? IntVector2.Zero, outsidePart?.Rotation ?? 0);
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		public IEnumerator<TDoor> GetEnumerator() => _doors.Values.GetEnumerator();

		/// <summary>
		/// Throws on an empty manager because First has no element to return, so check Count first.
		/// </summary>
		public TDoor GetAnyDoor() => _doors.Values.First();

		public bool HasDoor(TDoor door)
		{
			if (door == null)
				throw new ArgumentNullException(nameof(door));

			// True only when the door stored under door.Location is this door by ==, not merely
			// when some door sits at that location.
			return _doors.TryGetValue(door.Location, out var foundDoor) && foundDoor == door;
		}

		public bool HasDoorAt(DoorLocation doorLoc, Predicate<TDoor> condition = null) =>
			_doors.TryGetValue(doorLoc, out var foundDoor) && (condition == null || condition(foundDoor));

		/// <summary>
		/// Maps a move out of cell to the edge it crosses. Left and up use the door stored on cell
		/// itself, while right and down use the neighbouring cell at X+1 or Y+1, because a location
		/// only names a cell's left or top edge.
		/// </summary>
		public bool HasDoorAt(IntVector2 cell, TravelDirection dir)
		{
			switch (dir)
			{
				case TravelDirection.Left:
					return HasDoorAt(new DoorLocation(cell, DoorOrientation.Vertical));
				case TravelDirection.Up:
					return HasDoorAt(new DoorLocation(cell, DoorOrientation.Horizontal));
				case TravelDirection.Right:
					return HasDoorAt(new DoorLocation(new IntVector2(cell.X + 1, cell.Y), DoorOrientation.Vertical));
				case TravelDirection.Down:
					return HasDoorAt(new DoorLocation(new IntVector2(cell.X, cell.Y + 1), DoorOrientation.Horizontal));
				default:
					return false;
			}
		}

		public TDoor GetExactDoor(DoorRules rules, DoorLocation loc)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			var door = this[loc];
			// A door with other rules at loc gives null, so a result matches both place and type.
			if (door != null && door.Rules == rules)
				return door;

			return null;
		}

		public TDoor GetExactDoor(DoorInfo info) => GetExactDoor(info.Rules, info.Location);
		/// <summary>This manager's door of the same type at the same place as <paramref name="door"/>, which may belong to another manager.</summary>
		public TDoor GetExactDoor(CommonBaseDoor door) => GetExactDoor(door.Rules, door.Location);

		public TDoor GetDoorUnderWorldPoint(Vector2 worldPoint) => GetDoorUnderShipPoint(Ship.TransformPointFromWorld(worldPoint));

		public TDoor GetDoorUnderShipPoint(Vector2 shipPoint)
		{
			var cell = Ship.GetCellFromShipLoc(shipPoint);

			// Picks the nearest door edge within 0.3 cell of the point, and each later edge wins
			// only if it is closer than the best so far. Example: point (5.1, 7.25) in cell (5,7)
			// with a left-edge door gives xOffset 0.1, which takes that door and lowers the limit
			// to 0.1, so the top edge at 0.25 is skipped. Without that door the limit stays 0.3
			// and a top door could win.
			float maxDist = 0.3f;
			TDoor retVal = null;
			float xOffset = (shipPoint.X - cell.X);
			if (xOffset < maxDist)
			{
				var door = this[new DoorLocation(cell, DoorOrientation.Vertical)];
				if (door != null)
				{
					maxDist = xOffset;
					retVal = door;
				}
			}

			float yOffset = (shipPoint.Y - cell.Y);
			if (yOffset < maxDist)
			{
				var door = this[new DoorLocation(cell, DoorOrientation.Horizontal)];
				if (door != null)
				{
					maxDist = yOffset;
					retVal = door;
				}
			}

			float invertedXOffset = (cell.X + 1) - shipPoint.X;
			if (invertedXOffset < maxDist)
			{
				var door = this[new DoorLocation(new IntVector2(cell.X + 1, cell.Y), DoorOrientation.Vertical)];
				if (door != null)
				{
					maxDist = invertedXOffset;
					retVal = door;
				}
			}

			float invertedYOffset = (cell.Y + 1) - shipPoint.Y;
			if (invertedYOffset < maxDist)
			{
				var door = this[new DoorLocation(new IntVector2(cell.X, cell.Y + 1), DoorOrientation.Horizontal)];
				if (door != null)
				{
					maxDist = invertedYOffset;
					retVal = door;
				}
			}

			return retVal;
		}

		public DoorSaveData[] GetSaveData()
		{
			// Array order follows the dictionary's enumeration, not location order.
			var data = new DoorSaveData[Count];
			int i = 0;
			foreach (var door in this)
				data[i++] = new DoorSaveData(door);

			return data;
		}

		protected void AddDoor(TDoor door, Action onAddedBeforeEvents = null)
		{
			if (door == null)
				throw new ArgumentNullException(nameof(door));
			// The door must be unattached; a door already on a ship is rejected before any event
			// fires.
			if (door.Ship != null)
				throw new InvalidOperationException("The specified door already belongs to a ship.");

			DoorAdding?.Invoke(door);
			DoorsChanging?.Invoke(this, EventArgs.Empty);

			// Dictionary.Add throws on a location already in use, and by then DoorAdding and
			// DoorsChanging have already run, so a caller must clear the location first.
			_doors.Add(door.Location, door);
			Ship.Components.Add(door);
			TotalMoneyValue += door.Rules.Cost;

			// The callback sees the door already stored and costed, and it runs before the
			// DoorAdded and DoorsChanged listeners, so any subclass state it sets is ready for
			// them.
			onAddedBeforeEvents?.Invoke();

			DoorAdded?.Invoke(door);
			DoorsChanged?.Invoke(this, EventArgs.Empty);
		}

		protected void RemoveDoor(TDoor door, Action onRemovedBeforeEvents = null)
		{
			if (door == null)
				throw new ArgumentNullException(nameof(door));
			// Only a door attached to this manager's ship can be removed.
			if (door.Ship != Ship)
				throw new InvalidOperationException("The specified door does not belong to the ship.");

			DoorRemoving?.Invoke(door);
			DoorsChanging?.Invoke(this, EventArgs.Empty);

			// Undoes AddDoor's steps in reverse order: cost, then component, then dictionary
			// entry.
			TotalMoneyValue -= door.Rules.Cost;
			Ship.Components.Remove(door);
			_doors.Remove(door.Location);

			onRemovedBeforeEvents?.Invoke();

			DoorRemoved?.Invoke(door);
			DoorsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
