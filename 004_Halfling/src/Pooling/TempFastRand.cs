/*
 * A FastRand lent from a shared object pool by Alloc and returned by Dispose. No reset step is
 * registered, because each Alloc overwrites the generator state by reseeding it or by setting the
 * state directly.
 */
using Halfling.Random;
using System;

namespace Halfling.Pooling;

public class TempFastRand : FastRand, IDisposable {
    static TempFastRand() {
        ObjectPool<TempFastRand>.Allocator = () => new TempFastRand();
    }

    private TempFastRand() : base(0) { }

    public static TempFastRand Alloc(ulong seed) {
        var rand = ObjectPool<TempFastRand>.Alloc();
        rand.Reseed(seed);
        return rand;
    }

    /// <summary>
    /// Draws the seed from the cryptographic generator.
    /// </summary>
    public static TempFastRand Alloc() {
        return Alloc(CryptoRand.Instance.UInt64());
    }

    public static TempFastRand Alloc(ulong a, ulong b) {
        var rand = ObjectPool<TempFastRand>.Alloc();
        rand.SetState(a, b);
        return rand;
    }

    public void Dispose() {
        ObjectPool<TempFastRand>.Recycle(this);
    }
}
