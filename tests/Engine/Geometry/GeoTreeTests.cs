/*
 * Builds a GeoTree of three named circles, "c" on layer 1, and checks queries by rectangle and
 * layer mask, a nearest-object search, and that removing an object takes it out of later searches.
 */
using System.Linq;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Xunit;

namespace Tests.Engine.Geometry;

public class GeoTreeTests
{
    [Fact]
    public void FindsShipsByAreaAndNearestPoint_OnTheirLayers()
    {
        // Built from a collection, as the simulation keeps ships by their bounding circles.
        var tree = new GeoTree<string, Circle>(new[]
        {
            new Geo<string, Circle>("a", new Circle(0, 0, 1)),
            new Geo<string, Circle>("b", new Circle(10, 0, 1)),
            new Geo<string, Circle>("c", new Circle(0, 10, 2), 1),
        });
        Assert.Equal(3, tree.Count);

        // The rectangle spans x 8 to 12, which reaches only b's circle (x 9 to 11).
        Assert.Equal(new[] { "b" }, tree.FindIntersectsWith(new Rect(8, -1, 4, 2)).Select(g => g.Object));
        Assert.Equal(new[] { "a", "b" }, tree.FindIntersectsWith(new Rect(-2, -2, 20, 4)).Select(g => g.Object).OrderBy(o => o));
        // Layer 1 holds only "c"; its mask is bit 1.
        Assert.Equal(new[] { "c" }, tree.FindIntersectsWith(new Rect(-5, -5, 20, 20), 1u << 1).Select(g => g.Object));

        // From (9, 3), b's center is about 3.2 away, a's about 9.5 and c's about 11.4.
        var closest = tree.FindSingleClosest(new Vector2(9, 3));
        Assert.Equal("b", closest!.Value.Item1.Object);

        Assert.True(tree.RemoveObject("b"));
        // With b gone, mask 1u (layer 0) leaves a as the nearest; c is on layer 1 and is left out.
        Assert.Equal("a", tree.FindSingleClosest(new Vector2(9, 3), 1u)!.Value.Item1.Object);
    }
}
