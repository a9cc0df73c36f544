using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Collections;
using Xunit;

namespace Tests.Engine.Collections;

public class CollectionTests
{
    [Fact]
    public void OrderedSet_KeepsAddingOrderThroughRemovals_AndSkipsDuplicates()
    {
        var set = new OrderedSet<string>();
        Assert.True(set.Add("a"));
        set.AddMany(new[] { "b", "c", "a", "d" });
        Assert.False(set.Add("b"));
        Assert.Equal(new[] { "a", "b", "c", "d" }, set.ToArray());

        Assert.True(set.Remove("b"));
        Assert.False(set.Remove("b"));
        Assert.Equal(new[] { "a", "c", "d" }, set.ToArray());
        Assert.Equal("d", set[2]);
        Assert.DoesNotContain("b", set);

        // Indices stay right after a removal, so a later removal takes the right item.
        set.Remove("c");
        set.Add("e");
        Assert.Equal(new[] { "a", "d", "e" }, Enumerable.Range(0, set.Count).Select(i => set[i]).ToArray());
    }

    [Fact]
    public void MultiDictionary_KeyLastsWhileItHasValues_AndDuplicatesFollowTheOption()
    {
        var sets = new MultiDictionary<int, string>();
        Assert.True(sets.Add(1, "x"));
        Assert.False(sets.Add(1, "x"));
        sets.Add(1, "y");
        Assert.Equal(new[] { "x", "y" }, sets[1].ToArray());
        Assert.Empty(sets[2]);
        Assert.False(sets.ContainsKey(2));

        // Counting references, as the prohibited-cell overlay does: removing through the key's
        // collection drops the key with its last value.
        var counts = new MultiDictionary<int, string>(allowDuplicates: true);
        counts.Add(5, "quad");
        counts.Add(5, "quad");
        counts[5].Remove("quad");
        Assert.True(counts.ContainsKey(5));
        counts[5].Remove("quad");
        Assert.False(counts.ContainsKey(5));

        Assert.True(sets.Remove(1, "x"));
        Assert.True(sets.Remove(1));
        Assert.False(sets.ContainsKey(1));

        // Reference equality tells equal but distinct values apart.
        var byRef = new MultiDictionary<int, string>(referenceEqualityComparer: true);
        string a = new string('q', 3), b = new string('q', 3);
        byRef.Add(0, a);
        Assert.True(byRef.Add(0, b));
        Assert.True(byRef.Remove(0, b));
        Assert.Same(a, byRef[0].Single());
    }

    [Fact]
    public void MinQueue_ItemRemovedFromTheMiddle_TheRestStillDequeueSmallestFirst()
    {
        // The pathfinder removes a node from its open queue when it finds a shorter way there.
        // Here the last item (10), moved into the removed item's slot, is smaller than that
        // slot's parent (13), so it must move up.
        var queue = new MinQueue<int>();
        foreach (var item in new[] { 5, 15, 10, 13, 16, 17, 2 })
            queue.Enqueue(item);
        Assert.True(queue.Remove(15));

        var dequeued = new List<int>();
        while (queue.Count > 0)
            dequeued.Add(queue.Dequeue());
        Assert.Equal(new[] { 2, 5, 10, 13, 16, 17 }, dequeued);
    }
}
