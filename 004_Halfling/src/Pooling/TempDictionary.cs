/*
 * A Dictionary lent from a shared object pool by Alloc and returned by Dispose; the pool is given
 * a factory and a reset step that clears the entries.
 */
using System;
using System.Collections.Generic;

namespace Halfling.Pooling;

public class TempDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IDisposable {
    static TempDictionary() {
        ObjectPool<TempDictionary<TKey, TValue>>.Allocator = () => new TempDictionary<TKey, TValue>();
        ObjectPool<TempDictionary<TKey, TValue>>.Deinitializer = obj => obj.Clear();
    }

    private TempDictionary() { }

    public static TempDictionary<TKey, TValue> Alloc() {
        return ObjectPool<TempDictionary<TKey, TValue>>.Alloc();
    }

    public void Dispose() {
        ObjectPool<TempDictionary<TKey, TValue>>.Recycle(this);
    }
}
