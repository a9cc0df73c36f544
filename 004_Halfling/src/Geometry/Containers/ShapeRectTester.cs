/*
 * Specialises the tester for position shapes that are Rect values. It calls Rect's methods
 * directly, with no casts on that side, while search shapes are constrained to I2DShape. The
 * search-side tests (left, right, above, below) and the search bounding rect are not overridden,
 * so the inherited cast-based versions handle them.
 */
namespace Halfling.Geometry.Containers
{
    internal partial class ShapeRectTester<TSearch> : ShapeTester<TSearch, Rect>
        where TSearch : I2DShape
    {
        /// <summary>
        /// Runs once for each closed TSearch type before first use and stores an instance of this
        /// class as Default.
        /// </summary>
        static ShapeRectTester()
        {
            Default = new ShapeRectTester<TSearch>();
        }

        /// <summary>
        /// Protected, so new instances come only from the static constructor or from subclasses.
        /// </summary>
        protected ShapeRectTester() { }

        public override bool SearchEqualsPos(TSearch search, Rect pos)
        {
            return search.Equals(pos);
        }

        public override bool SearchContainsPos(TSearch search, Rect pos)
        {
            return search.Contains(pos);
        }

        /// <summary>
        /// Rect's own Contains decides whether the rectangle holds the search shape; no cast is
        /// needed.
        /// </summary>
        public override bool PosContainsSearch(Rect pos, TSearch search)
        {
            return pos.Contains(search);
        }

        public override bool SearchIntersectsWithPos(TSearch search, Rect pos)
        {
            return search.IntersectsWith(pos);
        }

        public override IShape FindSearchPosIntersection(TSearch search, Rect pos)
        {
            return search.FindIntersection(pos);
        }

        public override float DistanceBetweenSearchPos(TSearch search, Rect pos)
        {
            return search.DistanceTo(pos);
        }

        public override float DistanceSquaredBetweenSearchPos(TSearch search, Rect pos)
        {
            return search.DistanceSquaredTo(pos);
        }

        public override bool PosIsLeftOf(Rect pos, float x)
        {
            return pos.IsLeftOf(x);
        }

        public override bool PosIsRightOf(Rect pos, float x)
        {
            return pos.IsRightOf(x);
        }

        public override bool PosIsAbove(Rect pos, float y)
        {
            return pos.IsAbove(y);
        }

        public override bool PosIsBelow(Rect pos, float y)
        {
            return pos.IsBelow(y);
        }

        /// <summary>
        /// A Rect is its own bounding rectangle, so the value passed in is returned as is.
        /// </summary>
        public override Rect GetPosBoundingRect(Rect pos)
        {
            return pos;
        }
    }
}
