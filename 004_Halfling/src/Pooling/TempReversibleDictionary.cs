/*
 * A ReversibleDictionary lent from a shared object pool by Alloc and returned by Dispose; the pool
 * gets a factory and a reset step that clears it. The private constructor leaves Alloc as the only
 * way to get one from outside.
 */
using Halfling.Collections;
using System;

namespace Halfling.Pooling;

public class TempReversibleDictionary<TKey, TValue> : ReversibleDictionary<TKey, TValue>, IDisposable {
    static TempReversibleDictionary() {
        ObjectPool<TempReversibleDictionary<TKey, TValue>>.Allocator = () => new TempReversibleDictionary<TKey, TValue>();
        ObjectPool<TempReversibleDictionary<TKey, TValue>>.Deinitializer = obj => obj.Clear();
    }

    private TempReversibleDictionary() { }

    public static TempReversibleDictionary<TKey, TValue> Alloc() {
        return ObjectPool<TempReversibleDictionary<TKey, TValue>>.Alloc();
    }

    public void Dispose() {
        ObjectPool<TempReversibleDictionary<TKey, TValue>>.Recycle(this);
    }
}
