using System;
using System.Collections.Generic;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew.Pathing
{
	partial class CrewPath
	{
		/// <summary>
		/// Steps to the next point of the path: the middles of the grid cells in order, then the
		/// final point when there is one. RemainingLength drops by each step's length, so it is the
		/// length still to walk from Current.
		/// </summary>
		public bool MoveNext()
		{
			Vector2 next;
			if (this._nextIndex < this._gridPath.Count)
			{
				next = CellCenter(this._gridPath[this._nextIndex]);
			}
			else if (this._nextIndex == this._gridPath.Count && this._finalPoint.HasValue)
			{
				next = this._finalPoint.Value;
			}
			else
			{
				return false;
			}
			// The first point is where the walk starts, so it takes nothing off the length.
			if (this._nextIndex > 0)
			{
				this.RemainingLength = Math.Max(0f, this.RemainingLength - this.Current.DistanceTo(next));
			}
			this.Current = next;
			this._nextIndex++;
			return true;
		}

		/// <summary>
		/// Adds the points still to walk: Current once walking has begun, the middles of the cells
		/// after it, then the final point.
		/// </summary>
		public void GetRemainingPath(ICollection<Vector2> path)
		{
			if (this._nextIndex > 0)
			{
				path.Add(this.Current);
			}
			for (int i = this._nextIndex; i < this._gridPath.Count; i++)
			{
				path.Add(CellCenter(this._gridPath[i]));
			}
			if (this._finalPoint.HasValue && this._nextIndex <= this._gridPath.Count)
			{
				path.Add(this._finalPoint.Value);
			}
		}

		/// <summary>A cell spans one unit from its coordinates, so its middle is half a unit in.</summary>
		private static Vector2 CellCenter(IntVector2 cell) => new Vector2(cell.X + 0.5f, cell.Y + 0.5f);
	}
}
