/*
 * Defines the two value types that identify doors. DoorLocation names an edge of the ship grid as
 * a cell plus an orientation, and DoorInfo pairs such a location with the door rules. DoorLocation
 * carries the grid arithmetic the managers rely on: the cell on the other side, which side lies
 * inside a part, rotation, mirroring and the edge between a rect and a neighbouring cell. DoorInfo
 * is the detached, serializable form of a door, and it resolves back to a Door or BlueprintDoor of
 * a ship through the managers' GetExactDoor.
 */
using Halfling;
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Doors
{
	/// <summary>
	/// Serialized by hand through WriteTo and ReadContentFrom, which store IDs rather than the
	/// rules object.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	struct DoorInfo : IEquatable<DoorInfo>, IComparable<DoorInfo>,
	                  IGenericSerializable, IGenericContentDeserializable
	{
		[Serialize] public DoorRules Rules;
		[Serialize] public DoorLocation Location;

		public DoorInfo(DoorRules rules, DoorLocation loc)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			Rules = rules;
			Location = loc;
		}

		public DoorInfo(CommonBaseDoor door)
		{
			if (door == null)
				throw new ArgumentNullException(nameof(door));

			Rules = door.Rules;
			Location = door.Location;
		}

		public readonly bool Equals(DoorInfo other)
		{
			return Equals(Rules, other.Rules) && Location.Equals(other.Location);
		}

		public override readonly bool Equals(object obj)
		{
			return obj is DoorInfo di && Equals(di);
		}
		
		public override readonly int GetHashCode()
		{
			unchecked
			{
				// Null rules hash as 0, so a default DoorInfo still hashes.
				int hashCode = (Rules?.GetHashCode() ?? 0);
				hashCode = (hashCode * 397) ^ Location.GetHashCode();
				return hashCode;
			}
		}
		
		/// <summary>
		/// Equality needs both rules and location to match, but ordering uses the location only.
		/// Two infos with different rules at one location therefore compare as 0 while not being
		/// equal.
		/// </summary>
		public readonly int CompareTo(DoorInfo other) => Location.CompareTo(other.Location);
		public override readonly string ToString() => $"{Rules.ID} {Location.ToString()}";
		
		/// <summary>
		/// Returns null when the ship has no door at Location or the door there has other rules.
		/// </summary>
		public readonly Door GetDoor(Ship ship) => ship.Doors.GetExactDoor(Rules, Location);

		public readonly BlueprintDoor GetBlueprintDoor(Ship ship) => ship.BlueprintDoors.GetExactDoor(Rules, Location);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator DoorInfo(CommonBaseDoor door)
		{
			// Lets a door be passed wherever a DoorInfo is expected, copying its rules and
			// location.
			return new DoorInfo(door.Rules, door.Location);
		}

		public readonly DoorInfo MirrorX(Range<int> shipBounds)
		{
			// Works on a copy: the rules stay as they are and only the location is mirrored
			// through DoorLocation.FlipX.
			var retVal = this;
			retVal.Location = retVal.Location.FlipX(shipBounds);
			return retVal;
		}

		public readonly DoorInfo MirrorY(Range<int> shipBounds)
		{
			var retVal = this;
			retVal.Location = retVal.Location.FlipY(shipBounds);
			return retVal;
		}

		readonly void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			// Rules are stored as the ship rules ID plus the door rules ID, and ReadContentFrom
			// and Door's reading constructor resolve both again through GameApp.Rules. All of them
			// must therefore keep these path names.
			writer.WriteToPath("ShipRulesID", Rules.ShipRules.ID);
			writer.WriteToPath("RulesID", Rules.ID);
			writer.WriteToPath("Location", Location);
		}

		void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, MemberInfo member)
		{
			var shipRules = GameApp.Rules.GetShipRules(reader.ReadFromPath<ID<ShipRules>>("ShipRulesID"));

			Rules = shipRules.DoorsByID[reader.ReadFromPath<ID<DoorRules>>("RulesID")];
			Location = reader.ReadFromPath<DoorLocation>("Location");
		}

		public static bool operator ==(DoorInfo di1, DoorInfo di2) => di1.Equals(di2);
		public static bool operator !=(DoorInfo di1, DoorInfo di2) => !di1.Equals(di2);
	}

	[ReflectiveSerialization(Explicit = true)]
	partial struct DoorLocation : IEquatable<DoorLocation>, IComparable<DoorLocation>
	{
		/// <summary>
		/// The door lies on an edge of Cell: its top edge when horizontal and its left edge when
		/// vertical, as Center and OppositeCell show.
		/// </summary>
		[Serialize] public IntVector2 Cell;
		[Serialize] public DoorOrientation Orientation;
		
		/// <summary>
		/// For a door that's horizontal, it will be one cell up from Cell
		/// For a door that's vertical, it will be one cell to the left from Cell.
		/// </summary>
		public readonly IntVector2 OppositeCell
		{
			get
			{
				switch (Orientation)
				{
					case DoorOrientation.Horizontal: return new IntVector2(Cell.X, Cell.Y - 1);
					case DoorOrientation.Vertical: return new IntVector2(Cell.X - 1, Cell.Y);
					default: throw new NotSupportedException($"Unknown DoorOrientation '{Orientation}'.");
				}
			}
		}

		/// <summary>
		/// Direction runs along the door: a horizontal door lies along Right and a vertical one
		/// along Down.
		/// </summary>
		public readonly Direction Direction => Orientation == DoorOrientation.Horizontal ? Direction.Right : Direction.Down;

		/// <summary>
		/// The middle of the edge the door sits on: the top edge of Cell for a horizontal door,
		/// its left edge for a vertical one.
		/// </summary>
		public readonly Vector2 Center
		{
			get
			{
				switch (Orientation)
				{
					case DoorOrientation.Horizontal: return new Vector2(Cell.X + 0.5f, Cell.Y);
					case DoorOrientation.Vertical: return new Vector2(Cell.X, Cell.Y + 0.5f);
					default: throw new NotSupportedException($"Unknown DoorOrientation '{Orientation}'.");
				}
			}
		}
		
		public DoorLocation(IntVector2 cell, DoorOrientation orientation)
		{
			Cell = cell;
			Orientation = orientation;
		}
		
		/// <summary>
		/// If the part rect holds neither cell, Cell counts as outside and OppositeCell as inside.
		/// </summary>
		public readonly void IdentifyCells(IntRect partRect, out IntVector2 insideCell, out IntVector2 outsideCell)
		{
			if (partRect.Contains(Cell))
			{
				insideCell = Cell;
				outsideCell = OppositeCell;
			}
			else
			{
				insideCell = OppositeCell;
				outsideCell = Cell;
			}
		}
		
		public readonly IntVector2 IdentifyInsideCell(IntRect partRect) => partRect.Contains(Cell) ? Cell : OppositeCell;
		public readonly IntVector2 IdentifyOutsideCell(IntRect partRect) => partRect.Contains(Cell) ? OppositeCell : Cell;

		public override readonly bool Equals(object obj) => obj is DoorLocation loc && Equals(loc);
		public readonly int CompareTo(DoorLocation other)
		{
			// Sorted by cell first, with orientation breaking ties.
			int result = Cell.CompareTo(other.Cell);
			if (result == 0)
				return Orientation.CompareTo(other.Orientation);

			return result;
		}
		
		public override readonly int GetHashCode()
		{
			int hash = 17;
			unchecked
			{
				hash = hash * 23 + Cell.GetHashCode();
				hash = hash * 23 + Orientation.GetHashCode();
			}
			return hash;
		}

		public readonly DoorLocation RotateAround(IntVector2 point, int rotations)
		{
			// Any count is wrapped into 0 to 3; a value that matches no case below falls to the
			// default branch and keeps the location as it is.
			rotations = Mathx.Wrap(rotations, 0, 3);

			var retVal = new DoorLocation();

			// Cell must stay the cell right of or below the edge. A half turn moves the old Cell
			// to the left of or above the edge, so the old OppositeCell is rotated instead.
			// Quarter turns swap the orientation and take Cell or OppositeCell per case, according
			// to where each lands.
			switch (Orientation)
			{
				case DoorOrientation.Vertical:
					switch (rotations)
					{
						case 1:
							retVal.Cell = Cell.Rotate90Around(point, rotations);
							retVal.Orientation = DoorOrientation.Horizontal;
							break;


						case 2:
							retVal.Cell = OppositeCell.Rotate90Around(point, rotations);
							retVal.Orientation = DoorOrientation.Vertical;
							break;

						case 3:
							retVal.Cell = OppositeCell.Rotate90Around(point, rotations);
							retVal.Orientation = DoorOrientation.Horizontal;
							break;

						default:
							retVal.Cell = Cell;
							retVal.Orientation = DoorOrientation.Vertical;
							break;
					}
					break;

				// An orientation that is neither value is handled as horizontal.
				default:
				case DoorOrientation.Horizontal:
					switch (rotations)
					{
						case 1:
							retVal.Cell = OppositeCell.Rotate90Around(point, rotations);
							retVal.Orientation = DoorOrientation.Vertical;
							break;

						case 2:
							retVal.Cell = OppositeCell.Rotate90Around(point, rotations);
							retVal.Orientation = DoorOrientation.Horizontal;
							break;

						case 3:
							retVal.Cell = Cell.Rotate90Around(point, rotations);
							retVal.Orientation = DoorOrientation.Vertical;
							break;

						default:
							retVal.Cell = Cell;
							retVal.Orientation = DoorOrientation.Horizontal;
							break;
					}
					break;
			}

			return retVal;
		}

		public readonly DoorLocation FlipX(Range<int> shipBounds)
		{
			var retVal = this;
			// A vertical door's edge lies at x = Cell.X and mirrors to Min + Max - X. A horizontal
			// door spans cells X to X+1, so its mirrored cell is one less. Example with Min 0 and
			// Max 10: X = 2 gives 8 for a vertical door and 7 for a horizontal one.
			if (retVal.Orientation == DoorOrientation.Horizontal)
				retVal.Cell.X = shipBounds.Min + (shipBounds.Max - retVal.Cell.X) - 1;
			else
				retVal.Cell.X = shipBounds.Min + (shipBounds.Max - retVal.Cell.X);

			return retVal;
		}

		public readonly DoorLocation FlipY(Range<int> shipBounds)
		{
			var retVal = this;
			// Same mirroring along Y with the roles swapped: here the horizontal door's edge at y
			// = Cell.Y mirrors directly, while the vertical door spans a cell.
			if (retVal.Orientation == DoorOrientation.Vertical)
				retVal.Cell.Y = shipBounds.Min + (shipBounds.Max - retVal.Cell.Y) - 1;
			else
				retVal.Cell.Y = shipBounds.Min + (shipBounds.Max - retVal.Cell.Y);

			return retVal;
		}

		public override readonly string ToString() => $"{{{Cell.X},{Cell.Y},{Orientation}}}";

		/// <summary>
		/// Gives the edge between rect and a cell just outside it. X is tested first, so a diagonal
		/// cell gets a vertical door, and Right and Bottom are compared with &gt;= as the first
		/// column or row past the rect. Example: a rect with Left 2 and cell (1,5) gives a vertical
		/// door at (2,5), which is the rect's left edge.
		/// </summary>
		public static DoorLocation BetweenRectAndCell(IntRect rect, IntVector2 cell)
		{
			if (cell.X < rect.Left)
				return new DoorLocation(new IntVector2(cell.X + 1, cell.Y), DoorOrientation.Vertical);
			if (cell.X >= rect.Right)
				return new DoorLocation(cell, DoorOrientation.Vertical);
			if (cell.Y < rect.Top)
				return new DoorLocation(new IntVector2(cell.X, cell.Y + 1), DoorOrientation.Horizontal);
			if (cell.Y >= rect.Bottom)
				return new DoorLocation(cell, DoorOrientation.Horizontal);

			// Reached only when cell lies inside rect.
			throw new Exception("Internal Error");
		}

		public static bool operator ==(DoorLocation left, DoorLocation right) => left.Equals(right);
		public static bool operator !=(DoorLocation left, DoorLocation right) => !left.Equals(right);
	}
}
