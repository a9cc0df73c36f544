/*
 * A Stack lent from a shared object pool by Alloc and returned by Dispose, with a reset step that
 * clears it.
 */
using System;
using System.Collections.Generic;

namespace Halfling.Pooling;

public class TempStack<T> : Stack<T>, IDisposable {
    static TempStack() {
        ObjectPool<TempStack<T>>.Allocator = () => new TempStack<T>();
        ObjectPool<TempStack<T>>.Deinitializer = obj => obj.Clear();
    }

    private TempStack() { }

    public static TempStack<T> Alloc() {
        return ObjectPool<TempStack<T>>.Alloc();
    }

    public void Dispose() {
        ObjectPool<TempStack<T>>.Recycle(this);
    }
}
