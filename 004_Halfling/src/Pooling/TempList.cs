using System;
using System.Collections.Generic;

namespace Halfling.Pooling;

/// <summary>
/// Pooled List. Alloc hands one out and Dispose returns it, so references kept past Dispose can see
/// another caller's items.
/// </summary>
public class TempList<T> : List<T>, IDisposable {
    static TempList() {
        ObjectPool<TempList<T>>.Allocator = () => new TempList<T>();
        ObjectPool<TempList<T>>.Deinitializer = obj => obj.Clear();
    }

    /// <summary>
    /// A list outside the pool until its first Dispose, which puts it in; Alloc is the usual way.
    /// </summary>
    public TempList() { }

    /// <summary>The list itself, under the name its users read it by.</summary>
    public List<T> Value => this;

    /// <summary>Same as <see cref="Value"/>.</summary>
    public List<T> List => this;

    public static TempList<T> Alloc() {
        return ObjectPool<TempList<T>>.Alloc();
    }

    /// <summary>
    /// Copies count items starting at copyFromStartIndex. For example, start 2 and count 3 copies
    /// indices 2, 3 and 4. A count of zero or less yields an empty list.
    /// </summary>
    public static TempList<T> Alloc(IList<T> copyFrom, int copyFromStartIndex, int count) {
        if (copyFrom == null)
            throw new ArgumentNullException(nameof(copyFrom));

        var list = Alloc();
        // Grows capacity once up front so the Add loop never reallocates. A larger capacity left
        // from earlier use is kept.
        list.Capacity = Mathx.Max(count, list.Capacity);
        for (int i = 0; i < count; i++) {
            list.Add(copyFrom[i + copyFromStartIndex]);
        }
        return list;
    }

    public static TempList<T> Alloc(IList<T> copyFrom) {
        if (copyFrom == null)
            throw new ArgumentNullException(nameof(copyFrom));

        return Alloc(copyFrom, 0, copyFrom.Count);
    }

    public static TempList<T> Alloc(IEnumerable<T> copyFrom) {
        if (copyFrom == null)
            throw new ArgumentNullException(nameof(copyFrom));

        var list = Alloc();
        list.AddRange(copyFrom);
        return list;
    }

    public void Dispose() {
        ObjectPool<TempList<T>>.Recycle(this);
    }
}
