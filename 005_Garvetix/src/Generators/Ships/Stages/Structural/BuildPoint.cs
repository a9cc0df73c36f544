/*
 * A grid location paired with a build direction, compared by value. Equality and hashing use both
 * fields, and ordering sorts by location first, with direction only breaking ties.
 */
using Halfling.Geometry;
using Halfling.Random;
using System;

namespace Garvetix.Generators.Ships.Stages.Structural
{
	partial struct BuildPoint : IEquatable<BuildPoint>, IComparable<BuildPoint>
	{
		public IntVector2 Location;
		public BuildPointDirection Direction;

		public BuildPoint(IntVector2 loc, BuildPointDirection dir)
		{
			Location = loc;
			Direction = dir;
		}
		public BuildPoint(int x, int y, BuildPointDirection dir)
		{
			Location = new IntVector2(x, y);
			Direction = dir;
		}


		public override readonly bool Equals(object obj)
		{
			if (obj is BuildPoint)
			{
				var p = (BuildPoint)obj;
				// Boxed points are unboxed and passed to the typed Equals overload; any other
				// object is unequal.
				return Equals(p);
			}
			return false;
		}
		public override readonly int GetHashCode()
		{
			int hash = 17;
			hash = hash * 23 + this.Location.GetHashCode();
			hash = hash * 23 + this.Direction.GetHashCode();
			return hash;
		}


		public readonly int CompareTo(BuildPoint bp)
		{
			var locComparison = Location.CompareTo(bp.Location);
			if (locComparison == 0)
				return Direction.CompareTo(bp.Direction);
			return locComparison;
		}

		/// <summary>
		/// Both operators delegate to Equals, so they always agree with it.
		/// </summary>
		public static bool operator == (BuildPoint bp1, BuildPoint bp2)
		{
			return bp1.Equals(bp2);
		}
		public static bool operator != (BuildPoint bp1, BuildPoint bp2)
		{
			return !bp1.Equals(bp2);
		}
	}
}
