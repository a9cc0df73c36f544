/*
 * Checks that SeparateCircles, given a seeded FastRand, the counts 3 and 1, and a getter and
 * setter by index, moves circles 0 to 2 until no pair overlaps, while circle 3 is never passed to
 * the setter.
 */
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Xunit;

namespace Tests.Engine.Algorithms;

public class SeparateCirclesTests
{
    [Fact]
    public void MovableCirclesEndClearOfEachOtherAndOfFixedOnes_WhichStayPut()
    {
        // Three ships jumping in at one point next to a ship already there.
        var circles = new List<Circle>
        {
            new Circle(new Vector2(0, 0), 1f),
            new Circle(new Vector2(0, 0), 1f),
            new Circle(new Vector2(0.5f, 0), 2f),
            new Circle(new Vector2(1, 0), 1.5f),
        };
        // Collects each index the setter is called with, so the test can tell which circles were
        // moved.
        var moved = new HashSet<int>();

        Halfling.Algorithms.SeparateCircles(new FastRand(7), 3, 1, i => circles[i],
            (i, center) => { moved.Add(i); circles[i] = new Circle(center, circles[i].Radius); }, buffer: 0.01f);

        Assert.Equal(new HashSet<int> { 0, 1, 2 }, moved);
        Assert.Equal(new Vector2(1, 0), circles[3].Center);
        // Compares center distance against the plain sum of radii, so the 0.01 buffer passed above
        // leaves slack for rounding.
        for (int i = 0; i < circles.Count; i++)
            for (int j = i + 1; j < circles.Count; j++)
                Assert.True(circles[i].Center.DistanceTo(circles[j].Center) >= circles[i].Radius + circles[j].Radius,
                    $"circles {i} and {j} overlap");
    }
}
