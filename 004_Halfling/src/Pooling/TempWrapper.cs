/*
 * A Wrapper lent from a shared object pool by Alloc and returned by Dispose.
 */
using System;

namespace Halfling.Pooling;

public class TempWrapper<T> : Wrapper<T>, IDisposable {
    static TempWrapper() {
        ObjectPool<TempWrapper<T>>.Allocator = () => new TempWrapper<T>();
        // Resets Value to default, so the pooled wrapper keeps no reference to the last value.
        ObjectPool<TempWrapper<T>>.Deinitializer = obj => obj.Value = default;
    }

    private TempWrapper() { }

    public static TempWrapper<T> Alloc() {
        return ObjectPool<TempWrapper<T>>.Alloc();
    }

    public static TempWrapper<T> Alloc(T value) {
        var wrapper = TempWrapper<T>.Alloc();
        wrapper.Value = value;
        return wrapper;
    }

    public void Dispose() {
        ObjectPool<TempWrapper<T>>.Recycle(this);
    }
}
