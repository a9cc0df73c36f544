/*
 * Places a door on the ship grid as a cell plus an orientation. The door lies on the edge between
 * Cell and OppositeCell: for a horizontal door OppositeCell is the cell above (Y − 1), and for a
 * vertical door it is the cell to the left (X − 1). The helpers decide which of those two cells is
 * inside a part rectangle, rotate and mirror a location while keeping the same edge, and build the
 * door between a rectangle and a neighbouring cell. Equality, hashing and ordering use both
 * fields.
 */
using Halfling.Geometry;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Doors
{
	[ReflectiveSerialization(Explicit=true)]
	struct DoorLocation : IEquatable<DoorLocation>, IComparable<DoorLocation>
	{
		[Serialize]
		public IntVector2D Cell;
		[Serialize]
		public DoorOrientation Orientation;

		/// <summary>
		/// Example: a horizontal door at (3,5) has (3,4) as its opposite cell.
		/// </summary>
		public IntVector2D OppositeCell
		{
			get
			{
				switch (Orientation)
				{
					case DoorOrientation.Horizontal:
						return new IntVector2D(Cell.X, Cell.Y - 1);
					case DoorOrientation.Vertical:
						return new IntVector2D(Cell.X - 1, Cell.Y);
					default:
						throw new NotSupportedException(string.Format("Unknown DoorOrientation '{0}'.", Orientation));
				}
			}
		}

		/// <summary>
		/// Midpoint of the shared edge: a horizontal door at (3,5) is centred at (3.5,5).
		/// </summary>
		public Vector2D Center
		{
			get
			{
				switch (Orientation)
				{
					case DoorOrientation.Horizontal:
						return Cell + new Vector2D(0.5f, 0f);
					case DoorOrientation.Vertical:
						return Cell + new Vector2D(0f, 0.5f);
					default:
						throw new NotSupportedException(string.Format("Unknown DoorOrientation '{0}'.", Orientation));
				}
			}
		}

		public Direction Direction
		{
			// Every orientation other than Horizontal gives Down.
			get { return Orientation == DoorOrientation.Horizontal ? Direction.Right : Direction.Down; }
		}

		public DoorLocation(IntVector2D cell, DoorOrientation orientation)
		{
			Cell = cell;
			Orientation = orientation;
		}

		/// <summary>
		/// If Cell lies in the rectangle it counts as inside, even when OppositeCell lies there
		/// too.
		/// </summary>
		public void IdentifyCells(IntRect partRect, out IntVector2D insideCell, out IntVector2D outsideCell)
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

		public IntVector2D IdentifyInsideCell(IntRect partRect)
		{
			if (partRect.Contains(Cell))
				return Cell;

			return OppositeCell;
		}

		public IntVector2D IdentifyOutsideCell(IntRect partRect)
		{
			if (partRect.Contains(Cell))
				return OppositeCell;

			return Cell;
		}
		public override bool Equals(object obj)
		{
			if (obj is DoorLocation)
			{
				DoorLocation loc = (DoorLocation) obj;
				return Equals(loc);
			}
			return false;
		}

		public bool Equals(DoorLocation other)
		{
			return Cell == other.Cell
				&& Orientation == other.Orientation;
		}

		/// <summary>
		/// Sorts by cell first and then by orientation, which agrees with Equals.
		/// </summary>
		public int CompareTo(DoorLocation other)
		{
			int comp = Cell.CompareTo(other.Cell);
			if (comp == 0)
				return Orientation.CompareTo(other.Orientation);
			else
				return comp;
		}

		/// <summary>
		/// Combines the two fields with the usual 17/23 multiply-and-add pattern.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = 17;
			hash = hash * 23 + Cell.GetHashCode();
			hash = hash * 23 + ((int) Orientation).GetHashCode();
			return hash;
		}

		public DoorLocation RotateAround(IntVector2D point, int rotations)
		{
			// Brings any turn count into 0..3 so that the switch below covers every quarter turn.
			rotations = Mathx.Wrap(rotations, 0, 3);
			switch (Orientation)
			{
				// Cell is always the cell below or to the right of the edge, so after a turn the
				// result is rebuilt from whichever of the two cells ends up in that position.
				// Which cell that is depends on the orientation and the number of turns.
				case DoorOrientation.Vertical:
					switch (rotations)
					{
						case 1:
							return new DoorLocation(Cell.Rotate90Around(point, rotations), DoorOrientation.Horizontal);
						case 2:
							return new DoorLocation(OppositeCell.Rotate90Around(point, rotations), DoorOrientation.Vertical);
						case 3:
							return new DoorLocation(OppositeCell.Rotate90Around(point, rotations), DoorOrientation.Horizontal);
						default:
							// Zero turns returns the location unchanged.
							return new DoorLocation(Cell, DoorOrientation.Vertical);
					}
				case DoorOrientation.Horizontal:
				default:
					switch (rotations)
					{
						case 1:
							return new DoorLocation(OppositeCell.Rotate90Around(point, rotations), DoorOrientation.Vertical);
						case 2:
							return new DoorLocation(OppositeCell.Rotate90Around(point, rotations), DoorOrientation.Horizontal);
						case 3:
							return new DoorLocation(Cell.Rotate90Around(point, rotations), DoorOrientation.Vertical);
						default:
							return new DoorLocation(Cell, DoorOrientation.Horizontal);
					}
			}
		}

		/// <summary>
		/// A horizontal door's edge spans its own column, so that column is mirrored with −1. A
		/// vertical door's edge is the line at Cell.X, so that line is mirrored. With Min 0 and Max
		/// 10, a horizontal X of 2 becomes 7 and a vertical X of 2 becomes 8.
		/// </summary>
		public DoorLocation FlipX(Range<int> shipBounds)
		{
			var result = this;
			if (result.Orientation == DoorOrientation.Horizontal)
				result.Cell.X = shipBounds.Min + (shipBounds.Max - result.Cell.X) - 1;
			else
				result.Cell.X = shipBounds.Min + (shipBounds.Max - result.Cell.X);
			
			return result;
		}

		/// <summary>
		/// Same as FlipX along Y, with the roles of the two orientations swapped.
		/// </summary>
		public DoorLocation FlipY(Range<int> shipBounds)
		{
			var result = this;
			if (result.Orientation == DoorOrientation.Vertical)
				result.Cell.Y = shipBounds.Min + (shipBounds.Max - result.Cell.Y) - 1;
			else
				result.Cell.Y = shipBounds.Min + (shipBounds.Max - result.Cell.Y);
			
			return result;
		}

		public override string ToString()
		{
			// The doubled braces print literal braces, for example {3,5,Horizontal}.
			return string.Format("{{{0},{1},{2}}}", Cell.X, Cell.Y, Orientation);
		}

		/// <summary>
		/// The cell is tested against the rectangle's left, right, top and bottom sides in that
		/// order. A cell on the left gets a vertical door on its right edge, at X + 1. A diagonal
		/// cell takes the first side that matches, and a cell inside the rectangle throws.
		/// </summary>
		public static DoorLocation BetweenRectAndCell(IntRect rect, IntVector2D cell)
		{
			if (cell.X < rect.Left)
				return new DoorLocation(new IntVector2D(cell.X + 1, cell.Y), DoorOrientation.Vertical);
			else if (cell.X >= rect.Right)
				return new DoorLocation(cell, DoorOrientation.Vertical);
			else if (cell.Y < rect.Top)
				return new DoorLocation(new IntVector2D(cell.X, cell.Y + 1), DoorOrientation.Horizontal);
			else if (cell.Y >= rect.Bottom)
				return new DoorLocation(cell, DoorOrientation.Horizontal);
			else
				throw new Exception("Internal Error");
		}

		public static bool operator ==(DoorLocation left, DoorLocation right) => left.Equals(right);
		public static bool operator !=(DoorLocation left, DoorLocation right) => !left.Equals(right);

		/// <summary>
		/// Translation moves the cell and keeps the orientation.
		/// </summary>
		public static DoorLocation operator +(DoorLocation left, IntVector2D right)
			=> new DoorLocation(left.Cell + right, left.Orientation);

		public static DoorLocation operator +(IntVector2D left, DoorLocation right)
			=> new DoorLocation(right.Cell + left, right.Orientation);

		public static DoorLocation operator -(DoorLocation left, IntVector2D right)
			=> new DoorLocation(left.Cell - right, left.Orientation);

		public static DoorLocation operator -(IntVector2D left, DoorLocation right)
			=> new DoorLocation(right.Cell - left, right.Orientation);
	}
}
