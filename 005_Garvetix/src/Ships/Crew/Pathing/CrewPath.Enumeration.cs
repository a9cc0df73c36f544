using System;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew.Pathing
{
	partial class CrewPath
	{
		/// <summary>
		/// Steps to the next point of the path: the grid cells in order, then the final point when
		/// there is one. RemainingLength drops by each step's length, so it is the length still to
		/// walk from Current.
		/// </summary>
		public bool MoveNext()
		{
			Vector2 next;
			if (this._nextIndex < this._gridPath.Count)
			{
				next = (Vector2)this._gridPath[this._nextIndex];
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
	}
}
