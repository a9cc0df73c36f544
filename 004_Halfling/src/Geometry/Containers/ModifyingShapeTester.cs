/*
 * Wraps each ShapeTester query so both shapes first pass through ModifySearch and ModifyPos, then
 * forwards the modified shapes to the same shape method the base class calls. Subclasses override
 * one or both hooks to change shapes before they are compared. By default both hooks return their
 * argument unchanged, so results match the base tester. The hooks run again on every call, and no
 * modified shape is kept between queries.
 */
namespace Halfling.Geometry.Containers
{
    /// <summary>
    /// A ShapeTester that can modify its search and position 
    /// shapes by a function before comparing
    /// </summary>
    public class ModifyingShapeTester<TSearch, TPos> : ShapeTester<TSearch, TPos>
        where TSearch : IShape
        where TPos    : IShape
    {
        public override bool SearchEqualsPos(TSearch search, TPos pos)
        {
            // The cast to object selects the Equals(object) overload, so the two modified shapes
            // are compared through that overload rather than any typed one.
            return ModifySearch(search).Equals((object)ModifyPos(pos));
        }

        public override bool SearchContainsPos(TSearch search, TPos pos)
        {
            return ModifySearch(search).Contains(ModifyPos(pos));
        }

        public override bool PosContainsSearch(TPos pos, TSearch search)
        {
            return ModifyPos(pos).Contains(ModifySearch(search));
        }

        public override bool SearchIntersectsWithPos(TSearch search, TPos pos)
        {
            return ModifySearch(search).IntersectsWith(ModifyPos(pos));
        }

        public override IShape FindSearchPosIntersection(TSearch search, TPos pos)
        {
            return ModifySearch(search).FindIntersection(ModifyPos(pos));
        }

        public override float DistanceBetweenSearchPos(TSearch search, TPos pos)
        {
            return ModifySearch(search).DistanceTo(ModifyPos(pos));
        }

        public override float DistanceSquaredBetweenSearchPos(TSearch search, TPos pos)
        {
            return ModifySearch(search).DistanceSquaredTo(ModifyPos(pos));
        }

        /// <summary>
        /// The cast is applied to the modified shape, so the value ModifySearch returns must
        /// implement I2DShape or an InvalidCastException is thrown. The same holds for every side
        /// test below.
        /// </summary>
        public override bool SearchIsLeftOf(TSearch search, float x)
        {
            return ((I2DShape)ModifySearch(search)).IsLeftOf(x);
        }

        public override bool SearchIsRightOf(TSearch search, float x)
        {
            return ((I2DShape)ModifySearch(search)).IsRightOf(x);
        }

        public override bool SearchIsAbove(TSearch search, float y)
        {
            return ((I2DShape)ModifySearch(search)).IsAbove(y);
        }

        public override bool SearchIsBelow(TSearch search, float y)
        {
            return ((I2DShape)ModifySearch(search)).IsBelow(y);
        }

        public override bool PosIsLeftOf(TPos pos, float x)
        {
            return ((I2DShape)ModifyPos(pos)).IsLeftOf(x);
        }

        public override bool PosIsRightOf(TPos pos, float x)
        {
            return ((I2DShape)ModifyPos(pos)).IsRightOf(x);
        }

        public override bool PosIsAbove(TPos pos, float y)
        {
            return ((I2DShape)ModifyPos(pos)).IsAbove(y);
        }

        public override bool PosIsBelow(TPos pos, float y)
        {
            return ((I2DShape)ModifyPos(pos)).IsBelow(y);
        }

        /// <summary>
        /// The rectangle is read after modification, so it bounds the changed shape, not the one
        /// passed in. The modified shape must implement IBounded2DShape.
        /// </summary>
        public override Rect GetSearchBoundingRect(TSearch search)
        {
            return ((IBounded2DShape)ModifySearch(search)).BoundingRect;
        }

        public override Rect GetPosBoundingRect(TPos pos)
        {
            return ((IBounded2DShape)ModifyPos(pos)).BoundingRect;
        }

        /// <summary>
        /// Hook run on the search shape before every query. Its return type is TSearch, so a
        /// modification cannot leave the search type. The default returns the shape unchanged.
        /// </summary>
        protected virtual TSearch ModifySearch(TSearch search)
        {
            return search;
        }

        /// <summary>
        /// Hook run on the position shape before every query. The default returns it unchanged, and
        /// any result must still be a TPos.
        /// </summary>
        protected virtual TPos ModifyPos(TPos pos)
        {
            return pos;
        }
    }
}
