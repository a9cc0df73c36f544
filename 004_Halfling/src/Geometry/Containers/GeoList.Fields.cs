/*
 * Declares GeoList's tester for matching IShape searches against stored TPos positions.
 */
namespace Halfling.Geometry.Containers
{
    public partial class GeoList<TObj, TPos>
    {
        readonly IShapeTester<IShape, TPos> _tester;
    }
}
