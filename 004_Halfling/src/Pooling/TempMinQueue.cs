/*
 * A MinQueue lent from a shared object pool by Alloc and returned by Dispose.
 */
using Halfling.Collections;
using System;
using System.Collections.Generic;

namespace Halfling.Pooling;

public class TempMinQueue<T> : MinQueue<T>, IDisposable {
    static TempMinQueue() {
        ObjectPool<TempMinQueue<T>>.Allocator = () => new TempMinQueue<T>();
        // Restores the default comparer as well as clearing, so a comparer given to
        // Alloc(comparer) does not carry over to the next user.
        ObjectPool<TempMinQueue<T>>.Deinitializer = obj => { obj.Comparer = Comparer<T>.Default; obj.Clear(); };
    }

    private TempMinQueue() { }

    public static TempMinQueue<T> Alloc() {
        return ObjectPool<TempMinQueue<T>>.Alloc();
    }

    public static TempMinQueue<T> Alloc(IComparer<T> comparer) {
        // Null is rejected before a queue is taken from the pool.
        if (comparer == null)
            throw new ArgumentNullException(nameof(comparer));

        var queue = Alloc();
        queue.Comparer = comparer;
        return queue;
    }

    public void Dispose() {
        ObjectPool<TempMinQueue<T>>.Recycle(this);
    }
}
