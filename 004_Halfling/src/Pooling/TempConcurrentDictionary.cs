/*
 * A ConcurrentDictionary lent from a shared object pool by Alloc and returned by Dispose. The
 * static constructor gives the pool a factory and a reset step that clears the contents, and the
 * private constructor leaves Alloc as the only way to get one from outside.
 */
using System;
using System.Collections.Concurrent;

namespace Halfling.Pooling;

public class TempConcurrentDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>, IDisposable {
    static TempConcurrentDictionary() {
        ObjectPool<TempConcurrentDictionary<TKey, TValue>>.Allocator = () => new TempConcurrentDictionary<TKey, TValue>();
        ObjectPool<TempConcurrentDictionary<TKey, TValue>>.Deinitializer = obj => obj.Clear();
    }

    private TempConcurrentDictionary() { }

    public static TempConcurrentDictionary<TKey, TValue> Alloc() {
        return ObjectPool<TempConcurrentDictionary<TKey, TValue>>.Alloc();
    }

    public void Dispose() {
        ObjectPool<TempConcurrentDictionary<TKey, TValue>>.Recycle(this);
    }
}
