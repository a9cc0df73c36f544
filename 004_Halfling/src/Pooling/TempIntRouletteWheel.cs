/*
 * An IntRouletteWheel lent from a shared object pool by Alloc and returned by Dispose; the reset
 * step registered with the pool clears its entries.
 */
using Halfling.Random;
using System;

namespace Halfling.Pooling;

public class TempIntRouletteWheel<T> : IntRouletteWheel<T>, IDisposable {
    static TempIntRouletteWheel() {
        ObjectPool<TempIntRouletteWheel<T>>.Allocator = () => new TempIntRouletteWheel<T>();
        ObjectPool<TempIntRouletteWheel<T>>.Deinitializer = obj => obj.Clear();
    }

    private TempIntRouletteWheel() { }

    public static TempIntRouletteWheel<T> Alloc() {
        return ObjectPool<TempIntRouletteWheel<T>>.Alloc();
    }

    public void Dispose() {
        ObjectPool<TempIntRouletteWheel<T>>.Recycle(this);
    }
}
