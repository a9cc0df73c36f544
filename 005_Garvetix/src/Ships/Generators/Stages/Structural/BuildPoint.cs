/*
 * Pairs a grid location with a build direction as a value that can be compared for equality,
 * hashed and sorted, so it can serve as a set or dictionary key.
 */
using Halfling.Geometry;

namespace Garvetix.Ships.Generators.Stages.Structural
{
    internal struct BuildPoint : System.IEquatable<BuildPoint>, System.IComparable<BuildPoint>
    {
        public IntVector2D Location;


        public BuildPointDirection Direction;


        public BuildPoint(IntVector2D loc, BuildPointDirection dir)
        {
            this.Location = loc;
            this.Direction = dir;
        }


        public BuildPoint(int x, int y, BuildPointDirection dir)
        {
            this.Location = new IntVector2D(x, y);
            this.Direction = dir;
        }


        public override bool Equals(object obj)
        {
            // Null or any object that is not a BuildPoint gives false before the cast is tried.
            return (obj is BuildPoint) && (this.Equals((BuildPoint)obj));
        }


        public bool Equals(BuildPoint bp)
        {
            return (this.Location == bp.Location) && (this.Direction == bp.Direction);
        }


        public override int GetHashCode()
        {
            unchecked
            {
                // Multiply-add over both fields wraps on overflow instead of throwing; with both
                // field hashes 0 the result is 17*23*23 = 8993.
                int hash = 17;
                hash = (hash * 23) + this.Location.GetHashCode();
                return (hash * 23) + this.Direction.GetHashCode();
            }
        }


        public int CompareTo(BuildPoint bp)
        {
            int cmp = this.Location.CompareTo(bp.Location);
            // Location decides the order; direction only breaks ties between equal locations.
            return (cmp == 0) ? this.Direction.CompareTo(bp.Direction) : cmp;
        }

        
        /// <summary>
        /// Both operators go through Equals, so they give the same results as Equals.
        /// </summary>
        public static bool operator ==(BuildPoint bp1, BuildPoint bp2)
        {
            return bp1.Equals(bp2);
        }


        public static bool operator !=(BuildPoint bp1, BuildPoint bp2)
        {
            return !bp1.Equals(bp2);
        }
    }
}
