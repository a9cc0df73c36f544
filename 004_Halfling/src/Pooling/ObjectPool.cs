using System;
using System.Collections.Generic;

namespace Halfling.Pooling;

/// <summary>
/// A shared pool of reusable objects of one type. <see cref="Alloc"/> hands out a recycled object
/// when there is one and a new one from <see cref="Allocator"/> otherwise; <see cref="Recycle"/>
/// takes one back. Safe to use from several threads.
/// </summary>
/// <remarks>
/// <see cref="Initializer"/> runs on every object handed out, <see cref="Deinitializer"/> on every
/// object taken back, so a recycled object holds no references into its last use.
/// </remarks>
public static class ObjectPool<T> where T : class {
    private static readonly Stack<T> s_free = new Stack<T>();

    /// <summary>
    /// Creates objects when the pool is empty. Must be set before the first <see cref="Alloc"/>.
    /// </summary>
    public static Allocator<T>? Allocator { get; set; }

    /// <summary>
    /// Runs on each object as it is handed out, new or reused.
    /// </summary>
    public static Initializer<T>? Initializer { get; set; }

    /// <summary>
    /// Runs on each object as it comes back.
    /// </summary>
    public static Action<T>? Deinitializer { get; set; }

    public static T Alloc() {
        T? obj = null;
        lock (s_free) {
            if (s_free.Count > 0)
                obj = s_free.Pop();
        }

        if (obj == null) {
            var allocator = Allocator ?? throw new InvalidOperationException($"ObjectPool<{typeof(T).Name}>.Allocator is not set.");
            obj = allocator();
        }

        Initializer?.Invoke(ref obj);
        return obj;
    }

    /// <summary>
    /// Takes an object back. The caller must not use it afterwards: the next Alloc may hand it to
    /// someone else.
    /// </summary>
    public static void Recycle(T obj) {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));

        Deinitializer?.Invoke(obj);
        lock (s_free) {
            s_free.Push(obj);
        }
    }
}
