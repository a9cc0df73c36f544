using System;
using System.Threading;

namespace Halfling.Pooling;

/// <summary>
/// An object shared by several owners: each owner holds one reference, taken with
/// <see cref="Retain"/> (or set as the first owner's when the object is allocated) and given back
/// with <see cref="Release"/>. When the last reference goes, <see cref="Destroy"/> runs, typically
/// returning the object to its pool. Disposing the object releases its owner's reference, so
/// <c>using (var obj = T.Alloc())</c> gives it back at the end of the block.
/// </summary>
public abstract class ReferenceCounted : IDisposable {
    /// <summary>
    /// The number of references held. Allocators set it to 1 for the first owner.
    /// </summary>
    protected int _refCount;

    /// <summary>
    /// Takes one more reference. Disposing the returned value releases it, so
    /// <c>using (obj.Retain())</c> keeps the object alive for a block.
    /// </summary>
    public Releaser Retain() {
        Interlocked.Increment(ref _refCount);
        return new Releaser(this);
    }

    /// <summary>
    /// Gives back one reference; the last one destroys the object. Releasing more often than
    /// retaining throws.
    /// </summary>
    public void Release() {
        int count = Interlocked.Decrement(ref _refCount);
        if (count == 0)
            Destroy();
        else if (count < 0)
            throw new InvalidOperationException($"{GetType().Name} was released more times than it was retained.");
    }

    /// <summary>
    /// Same as <see cref="Release"/>.
    /// </summary>
    public void Dispose() {
        Release();
    }

    /// <summary>
    /// Runs once the last reference has been released.
    /// </summary>
    protected abstract void Destroy();

    /// <summary>
    /// Releases the reference taken by <see cref="Retain"/> when disposed.
    /// </summary>
    public readonly struct Releaser : IDisposable {
        private readonly ReferenceCounted _target;

        internal Releaser(ReferenceCounted target) {
            _target = target;
        }

        public void Dispose() {
            _target?.Release();
        }
    }
}
