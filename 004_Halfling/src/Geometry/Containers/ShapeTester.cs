/*
 * Provides the default relation tests between a search shape and a position shape, each forwarding
 * to that shape's own method. Subclasses override selected tests. A static constructor gives each
 * closed generic type one shared Default instance, and the protected constructor leaves further
 * instances to subclasses. Side and bounding-rect queries cast to I2DShape or IBounded2DShape,
 * which the constraints do not require, so shapes lacking those interfaces throw
 * InvalidCastException there.
 */
namespace Halfling.Geometry.Containers
{
    public partial class ShapeTester<TSearch, TPos>
        where TSearch : IShape
        where TPos    : IShape
    {
        /// <summary>
        /// Runs once for each TSearch/TPos pair before that type is first used.
        /// </summary>
        static ShapeTester()
        {
            Default = new ShapeTester<TSearch, TPos>();
        }

        protected ShapeTester() { }

        public virtual bool SearchEqualsPos(TSearch search, TPos pos)
        {
            // Casting to object forces the Equals(object) overload, whatever typed Equals
            // overloads the shape has.
            return search.Equals((object)pos);
        }

        public virtual bool SearchContainsPos(TSearch search, TPos pos)
        {
            return search.Contains(pos);
        }

        public virtual bool PosContainsSearch(TPos pos, TSearch search)
        {
            // The argument order is reversed, so the position shape's Contains decides the result.
            return pos.Contains(search);
        }

        public virtual bool SearchIntersectsWithPos(TSearch search, TPos pos)
        {
            return search.IntersectsWith(pos);
        }

        public virtual IShape FindSearchPosIntersection(TSearch search, TPos pos)
        {
            return search.FindIntersection(pos);
        }

        public virtual float DistanceBetweenSearchPos(TSearch search, TPos pos)
        {
            return search.DistanceTo(pos);
        }

        public virtual float DistanceSquaredBetweenSearchPos(TSearch search, TPos pos)
        {
            return search.DistanceSquaredTo(pos);
        }

        /// <summary>
        /// The cast throws InvalidCastException when the search shape does not implement I2DShape.
        /// </summary>
        public virtual bool SearchIsLeftOf(TSearch search, float x)
        {
            return ((I2DShape)search).IsLeftOf(x);
        }

        public virtual bool SearchIsRightOf(TSearch search, float x)
        {
            return ((I2DShape)search).IsRightOf(x);
        }

        public virtual bool SearchIsAbove(TSearch search, float y)
        {
            return ((I2DShape)search).IsAbove(y);
        }

        public virtual bool SearchIsBelow(TSearch search, float y)
        {
            return ((I2DShape)search).IsBelow(y);
        }

        /// <summary>
        /// The position-side tests likewise throw InvalidCastException for shapes that do not
        /// implement I2DShape.
        /// </summary>
        public virtual bool PosIsLeftOf(TPos pos, float x)
        {
            return ((I2DShape)pos).IsLeftOf(x);
        }

        public virtual bool PosIsRightOf(TPos pos, float x)
        {
            return ((I2DShape)pos).IsRightOf(x);
        }

        public virtual bool PosIsAbove(TPos pos, float y)
        {
            return ((I2DShape)pos).IsAbove(y);
        }

        public virtual bool PosIsBelow(TPos pos, float y)
        {
            return ((I2DShape)pos).IsBelow(y);
        }

        public virtual Rect GetSearchBoundingRect(TSearch search)
        {
            // Requires the search shape to implement IBounded2DShape; otherwise the cast throws.
            return ((IBounded2DShape)search).BoundingRect;
        }

        public virtual Rect GetPosBoundingRect(TPos pos)
        {
            return ((IBounded2DShape)pos).BoundingRect;
        }
    }
}
