/*
 * A HashSet lent from a shared object pool by Alloc and returned by Dispose, with a reset step
 * that clears it.
 */
using Halfling.Collections;
using System;
using System.Collections.Generic;

namespace Halfling.Pooling;

public class TempHashSet<T> : HashSet<T>, IDisposable {
    static TempHashSet() {
        ObjectPool<TempHashSet<T>>.Allocator = () => new TempHashSet<T>();
        ObjectPool<TempHashSet<T>>.Deinitializer = obj => obj.Clear();
    }

    private TempHashSet() { }

    public static TempHashSet<T> Alloc() {
        return ObjectPool<TempHashSet<T>>.Alloc();
    }

    /// <summary>
    /// Null is rejected before a set is taken from the pool, and duplicates in copyFrom collapse to
    /// a single entry.
    /// </summary>
    public static TempHashSet<T> Alloc(IEnumerable<T> copyFrom) {
        if (copyFrom == null)
            throw new ArgumentNullException(nameof(copyFrom));

        var set = Alloc();
        set.AddRange(copyFrom);
        return set;
    }

    public void Dispose() {
        ObjectPool<TempHashSet<T>>.Recycle(this);
    }
}
