namespace Halfling.Geometry.Containers
{
    /// <summary>
    /// Tests a search shape against the positions stored in a spatial container. Contravariant,
    /// so a tester for any IShape serves a container searched with I2DShape.
    /// </summary>
    public interface IShapeTester<in TSearch, in TPos>
    {
        bool SearchEqualsPos(TSearch search, TPos pos);
        bool SearchContainsPos(TSearch search, TPos pos);
        bool PosContainsSearch(TPos pos, TSearch search);
        bool SearchIntersectsWithPos(TSearch search, TPos pos);
        Rect GetPosBoundingRect(TPos pos);
    }
}
