/*
 * Exercises a seeded fast random generator: the range limits of its numeric and geometric draws,
 * reproducibility from a seed or a saved state, and its helpers for shuffling, picking and
 * weighted roulette wheels.
 */
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Xunit;

namespace Tests.Engine.Randomness;

public class RandTests
{
    [Fact]
    public void Values_StayInTheirRanges_AndReachBothIntegerEnds()
    {
        var rand = new FastRand(12345);
        var ints = new HashSet<int>();
        for (int i = 0; i < 2000; i++)
        {
            // Both bounds are inclusive, giving six values from -2 through 3, and 2000 draws are
            // enough to hit each one, as the count of six below checks.
            int n = rand.Int32(-2, 3);
            Assert.InRange(n, -2, 3);
            ints.Add(n);

            // The float range excludes its upper bound, unlike Int32.
            float f = rand.Single(5f, 6f);
            Assert.True(f >= 5f && f < 6f);
            Assert.InRange(rand.Double(), 0.0, 0.9999999999);
            Assert.InRange((float)rand.Direction(), -Mathx.PI, Mathx.PI);
            Assert.True(new Circle(new Vector2(3, 3), 2).Contains(rand.PointInside(new Circle(new Vector2(3, 3), 2))));
        }
        Assert.Equal(6, ints.Count);
        // Called with the first bound above the second, SafeRange is expected to give 4.
        Assert.Equal(4, rand.SafeRange(4, 1));
    }

    [Fact]
    public void SameSeed_GivesTheSameSequence_AndSavedStateResumesIt()
    {
        var a = new FastRand(42);
        var b = new FastRand(42);
        Assert.Equal(Enumerable.Range(0, 5).Select(_ => a.UInt64()), Enumerable.Range(0, 5).Select(_ => b.UInt64()));
        Assert.NotEqual(new FastRand(43).UInt64(), new FastRand(42).UInt64());

        a.GetState(out ulong s0, out ulong s1);
        var next = a.UInt64();
        // Seed 0 is overwritten by SetState, so c continues a's sequence from the saved point.
        var c = new FastRand(0);
        c.SetState(s0, s1);
        Assert.Equal(next, c.UInt64());
    }

    [Fact]
    public void Collections_AreShuffledPickedAndWeighted()
    {
        var rand = new FastRand(7);
        var list = Enumerable.Range(0, 20).ToList();
        rand.RandomizeOrder(list);
        Assert.Equal(Enumerable.Range(0, 20), list.OrderBy(x => x));

        int removed = rand.RemoveElement(list);
        Assert.Equal(19, list.Count);
        Assert.DoesNotContain(removed, list);
        Assert.Contains(rand.SelectElement(list), list);

        var wheel = new FloatRouletteWheel<string>();
        wheel.Add("never", 0);
        wheel.Add("rare", 1);
        wheel.Add("common", 9);
        var picks = Enumerable.Range(0, 1000).Select(_ => wheel.PickRandom(rand).Object).ToList();
        Assert.DoesNotContain("never", picks);
        // Weights 1 and 9 make the expected common count 900 of 1000; the range leaves room for
        // chance with this seed.
        Assert.InRange(picks.Count(p => p == "common"), 820, 970);

        var ints = new IntRouletteWheel<char>();
        ints.Add('a', 2);
        ints.Add('b', 0);
        // 'b' has weight zero, so 'a' is the only possible pick; once it is removed, only zero
        // weight is left and picking throws.
        Assert.Equal('a', ints.RemoveRandom(rand).Object);
        Assert.Throws<System.InvalidOperationException>(() => ints.PickRandom(rand));
    }
}
