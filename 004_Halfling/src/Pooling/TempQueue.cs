/*
 * A Queue lent from a shared object pool by Alloc and returned by Dispose, with a reset step that
 * clears it and a bulk AddRange.
 */
using System;
using System.Collections.Generic;

namespace Halfling.Pooling;

public class TempQueue<T> : Queue<T>, IDisposable {
    static TempQueue() {
        ObjectPool<TempQueue<T>>.Allocator = () => new TempQueue<T>();
        ObjectPool<TempQueue<T>>.Deinitializer = obj => obj.Clear();
    }

    private TempQueue() { }

    public static TempQueue<T> Alloc() {
        return ObjectPool<TempQueue<T>>.Alloc();
    }

    /// <summary>
    /// Enqueues each item in order.
    /// </summary>
    public void AddRange(IEnumerable<T> items) {
        // Null throws before any item is enqueued; the first item the sequence yields is the first
        // one dequeued.
        if (items is null) throw new ArgumentNullException(nameof(items));
        foreach (var item in items) {
            Enqueue(item);
        }
    }

    public void Dispose() {
        ObjectPool<TempQueue<T>>.Recycle(this);
    }
}
