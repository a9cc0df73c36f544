/*
 * A FloatRouletteWheel lent from a shared object pool by Alloc and returned by Dispose; the reset
 * step registered with the pool clears its entries.
 */
using Halfling.Random;
using System;

namespace Halfling.Pooling;

public class TempFloatRouletteWheel<T> : FloatRouletteWheel<T>, IDisposable {
    static TempFloatRouletteWheel() {
        ObjectPool<TempFloatRouletteWheel<T>>.Allocator = () => new TempFloatRouletteWheel<T>();
        ObjectPool<TempFloatRouletteWheel<T>>.Deinitializer = obj => obj.Clear();
    }

    private TempFloatRouletteWheel() { }

    public static TempFloatRouletteWheel<T> Alloc() {
        return ObjectPool<TempFloatRouletteWheel<T>>.Alloc();
    }

    public void Dispose() {
        ObjectPool<TempFloatRouletteWheel<T>>.Recycle(this);
    }
}
