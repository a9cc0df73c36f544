/*
 * Checks the geometry shape types against hand-worked cases: containment, intersection, distance,
 * closest point and bounding, each pairing a shape with one case just inside or touching and one
 * just outside, so every test pins down whether edges count. Calls on a single shape need no setup
 * or order, and no test shares state with another.
 */
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Xunit;

namespace Tests.Engine.Geometry;

public class ShapeTests
{
    [Fact]
    public void Rect_ContainsAndIntersects_WithEdgesInside()
    {
        var rect = new Rect(0, 0, 10, 5);
        // The rect spans 0..10 by 0..5, and its far corner (10, 5) counts as inside.
        Assert.True(rect.Contains(new Vector2(10, 5)));
        Assert.False(rect.Contains(new Vector2(10.1f, 2)));
        Assert.True(rect.Contains(new Rect(1, 1, 2, 2)));
        // This rect reaches x = 11, past the right edge at 10.
        Assert.False(rect.Contains(new Rect(9, 1, 2, 2)));

        // Touching only at the corner (10, 5) still counts as intersecting.
        Assert.True(rect.IntersectsWith(new Rect(10, 5, 3, 3)));
        Assert.False(rect.IntersectsWith(new Rect(11, 0, 3, 3)));
        // The overlap of 0..10 by 0..5 and 8..13 by 2..7 is 8..10 by 2..5.
        Assert.Equal(Rect.FromEdges(8, 2, 10, 5), rect.FindIntersection(new Rect(8, 2, 5, 5)));
        Assert.Null(rect.FindIntersection(new Rect(20, 0, 1, 1)));

        // A segment crossing the rectangle with both ends outside still meets it.
        Assert.True(rect.IntersectsWith(new Segment(new Vector2(-1, 2), new Vector2(11, 3))));
        Assert.False(rect.IntersectsWith(new Segment(new Vector2(-1, 6), new Vector2(11, 7))));
        // (13, 9) lies 3 right of and 4 below the corner (10, 5), a 3-4-5 triangle.
        Assert.Equal(5f, rect.DistanceTo(new Vector2(13, 9)), 4);

        // The IShape forms dispatch on the other shape's runtime type.
        IShape circle = new Circle(new Vector2(12, 2), 2.5f);
        // The circle reaches left to x = 9.5, inside the edge at 10, but also past it to 14.5, so
        // it meets the rect without being contained.
        Assert.True(rect.IntersectsWith(circle));
        Assert.False(rect.Contains(circle));
    }

    [Fact]
    public void CircleAndSegments_MeetOnlyWhenTheyTouch()
    {
        var circle = new Circle(new Vector2(0, 0), 2);
        // A point on the circle's edge counts as contained.
        Assert.True(circle.Contains(new Vector2(0, 2)));
        Assert.True(circle.IntersectsWith(new Segment(new Vector2(-5, 1), new Vector2(5, 1))));
        Assert.False(circle.IntersectsWith(new Segment(new Vector2(-5, 3), new Vector2(5, 3))));
        Assert.Equal(3f, circle.DistanceTo(new Vector2(5, 0)), 4);
        // The centres are 5 apart and the radii sum to 4, leaving a gap of 1.
        Assert.Equal(1f, circle.DistanceTo(new Circle(new Vector2(0, 5), 2)), 4);
        Assert.True(circle.Contains(new Circle(new Vector2(1, 0), 1)));
        // This circle reaches x = 2.5, past the outer radius of 2.
        Assert.False(circle.Contains(new Circle(new Vector2(1.5f, 0), 1)));
        // The two circles span x from -2 to 4, so the bound is centred at 1 with radius 3.
        var bound = Circle.BoundCircles(circle, new Circle(new Vector2(3, 0), 1));
        Assert.Equal(1f, bound.Center.X, 4);
        Assert.Equal(3f, bound.Radius, 4);

        var a = new Segment(new Vector2(0, 0), new Vector2(4, 4));
        Assert.True(a.IntersectsWith(new Segment(new Vector2(0, 4), new Vector2(4, 0))));
        Assert.False(a.IntersectsWith(new Segment(new Vector2(1, 0), new Vector2(5, 4))));
        // (2, 2) is the foot of the perpendicular from (0, 4) onto the diagonal.
        Assert.Equal(new Vector2(2, 2), a.FindClosestPoint(new Vector2(0, 4)));
        // A ray only runs one way from its start.
        var ray = new Ray(new Vector2(0, 0), new Vector2(1, 0));
        Assert.True(ray.IntersectsWith(new Segment(new Vector2(5, -1), new Vector2(5, 1))));
        // This segment lies behind the ray's start.
        Assert.False(ray.IntersectsWith(new Segment(new Vector2(-5, -1), new Vector2(-5, 1))));
    }

    [Fact]
    public void RotRect_TurnedAboutItsPivot()
    {
        // A 2x2 square centred on the origin and turned 45°: its corners lie on the axes at √2.
        var diamond = RotRect.CenteredOn(Vector2.Zero, new Vector2(2, 2), (Direction)(Mathx.PI / 4));
        Assert.True(diamond.Contains(new Vector2(1.3f, 0)));
        // The diamond's edge is |x| + |y| = √2; 0.9 + 0.9 = 1.8 lies beyond it.
        Assert.False(diamond.Contains(new Vector2(0.9f, 0.9f)));
        Assert.Equal(1.4142f, diamond.BoundingRect.Right, 3);

        Assert.True(diamond.IntersectsWith(new Rect(1.3f, -0.1f, 1, 0.2f)));
        Assert.False(diamond.IntersectsWith(new Rect(0.8f, 0.8f, 1, 1)));
        // The circle reaches x = 1.4, just inside the corner at √2.
        Assert.True(diamond.IntersectsWith(new Circle(new Vector2(2, 0), 0.6f)));
        // The point (1, 1) lies (2 − √2) / √2 = √2 − 1 from the edge.
        Assert.Equal(0.4142f, diamond.DistanceTo(new Vector2(1, 1)), 3);

        // Turning the whole shape moves its pivot: the unit square at (1,0) turned a quarter
        // about the origin covers x -1..0, y 1..2.
        var turned = new RotRect(new Vector2(1, 0), new Vector2(1, 1), Direction.Zero).RotateAround(Vector2.Zero, Mathx.HalfPi);
        Assert.True(turned.Contains(new Vector2(-0.5f, 1.5f)));
        // This point lies in the square before it was turned.
        Assert.False(turned.Contains(new Vector2(1.5f, 0.5f)));
    }

    [Fact]
    public void IntRect_CoversCellsUpToItsExclusiveEdges()
    {
        // The rect covers cells 1..3 by 1..2, six cells, all on its border since it is only two
        // rows high.
        var rect = new IntRect(1, 1, 3, 2);
        Assert.True(rect.Contains(new IntVector2(3, 2)));
        Assert.False(rect.Contains(new IntVector2(4, 2)));
        Assert.Equal(6, rect.GetCells().Count());
        Assert.Equal(6, rect.GetBorderCells().Count());
        Assert.Equal(new IntRect(2, 2, 2, 1), rect.FindIntersection(new IntRect(2, 2, 5, 5)));
        // This rect starts at x = 4, the first column outside.
        Assert.Null(rect.FindIntersection(new IntRect(4, 1, 2, 2)));
        // The bound runs from the smaller to the larger coordinate in each axis: 4 − 1 = 3 wide, 3
        // − 1 = 2 high.
        Assert.Equal(new IntRect(1, 1, 3, 2), IntRect.BoundPoints(new IntVector2(4, 1), new IntVector2(1, 3)));
        // A quarter turn about the origin covers the turned cells.
        Assert.Equal(new IntRect(-3, 1, 2, 3), rect.Rotate90Around(IntVector2.Zero, 1));
    }

    [Fact]
    public void TVector2_PrintsItsComponents()
    {
        Assert.StartsWith("TVector2 { X = 1, Y = 2, XXX = ", new TVector2<int>(1, 2).ToString());
    }
}
