/*
 * Helpers for grid-aligned crew travel directions: reversing a direction, turning it by quarter
 * turns, and stepping from a cell to its neighbour. AtDirection treats Up as Y minus one, so Y
 * grows downward on the grid.
 */
using System;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew
{
	static class Extensions
	{
		/// <summary>
		/// Only for grid-aligned directions.
		/// </summary>
		public static TravelDirection Opposite(this TravelDirection dir)
		{
			// Unlike Rotate, None has no opposite here and throws.
			switch (dir)
			{
				case TravelDirection.Up: return TravelDirection.Down;
				case TravelDirection.Left: return TravelDirection.Right;
				case TravelDirection.Right: return TravelDirection.Left;
				case TravelDirection.Down: return TravelDirection.Up;
				default: throw new InvalidOperationException($"Unknown {nameof(TravelDirection)} '{dir}'.");
			}
		}

		public static TravelDirection Rotate(this TravelDirection dir, int rot)
		{
			rot = Mathx.Wrap(rot, 0, 3);
			// Only 0 to 3 are handled; any other value after wrapping reaches the internal error.
			switch (rot)
			{
				case 0:
					// A zero rotation returns the input unchanged but still rejects values outside
					// None and the four grid directions, matching the other cases.
					if (dir is TravelDirection.None or TravelDirection.Up or TravelDirection.Left or TravelDirection.Right or TravelDirection.Down)
						return dir;
					else
						throw new ArgumentOutOfRangeException(nameof(dir), dir, null);

				// One step turns a quarter clockwise on the Y-down grid: Up to Right, Right to
				// Down, Down to Left, Left to Up.
				case 1:
					switch (dir)
					{
						case TravelDirection.Up: return TravelDirection.Right;
						case TravelDirection.Left: return TravelDirection.Up;
						case TravelDirection.Right: return TravelDirection.Down;
						case TravelDirection.Down: return TravelDirection.Left;
						case TravelDirection.None: return TravelDirection.None;
						default: throw new ArgumentOutOfRangeException(nameof(dir), dir, null);
					}

				// Two steps reverse the direction like Opposite, but None passes through instead
				// of throwing.
				case 2:
					switch (dir)
					{
						case TravelDirection.Up: return TravelDirection.Down;
						case TravelDirection.Left: return TravelDirection.Right;
						case TravelDirection.Right: return TravelDirection.Left;
						case TravelDirection.Down: return TravelDirection.Up;
						case TravelDirection.None: return TravelDirection.None;
						default: throw new ArgumentOutOfRangeException(nameof(dir), dir, null);
					}

				// Three steps turn a quarter counter-clockwise, the inverse of case 1.
				case 3:
					switch (dir)
					{
						case TravelDirection.Up: return TravelDirection.Left;
						case TravelDirection.Left: return TravelDirection.Down;
						case TravelDirection.Right: return TravelDirection.Up;
						case TravelDirection.Down: return TravelDirection.Right;
						case TravelDirection.None: return TravelDirection.None;
						default: throw new ArgumentOutOfRangeException(nameof(dir), dir, null);
					}

				default: throw new Exception("Internal error.");
			}
		}

		/// <summary>
		/// Only for grid-aligned directions.
		/// </summary>
		public static IntVector2 AtDirection(this IntVector2 cell, TravelDirection dir)
		{
			// For example cell (3, 5) with Up gives (3, 4) and with Right gives (4, 5); None
			// throws.
			switch (dir)
			{
				case TravelDirection.Up: return new IntVector2(cell.X, cell.Y - 1);
				case TravelDirection.Left: return new IntVector2(cell.X - 1, cell.Y);
				case TravelDirection.Right: return new IntVector2(cell.X + 1, cell.Y);
				case TravelDirection.Down: return new IntVector2(cell.X, cell.Y + 1);
				default: throw new InvalidOperationException($"Unknown {nameof(TravelDirection)} '{dir}'.");
			}
		}
	}
}
