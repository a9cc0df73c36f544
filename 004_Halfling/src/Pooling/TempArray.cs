using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Halfling.Pooling;

/// <summary>
/// A pooled array. Dispose returns the array to the pool, so neither it nor <see cref="Array"/>
/// may be used afterwards.
/// </summary>
/// <remarks>
/// <see cref="AllocExact(int)"/> hands out an array of exactly the length asked for;
/// <see cref="AllocMin(int, out T[])"/> one at least that long (its length rounded up to a power of
/// two, so arrays are reused across nearby sizes). A pooled array's items are cleared when they can
/// hold references; otherwise a new user sees the last user's values.
/// </remarks>
public class TempArray<T> : IDisposable {
    private static readonly Dictionary<int, Stack<T[]>> s_free = new Dictionary<int, Stack<T[]>>();

    private T[]? _array;

    private TempArray(T[] array) {
        _array = array;
    }

    /// <summary>
    /// The pooled array.
    /// </summary>
    public T[] Array => _array ?? throw new ObjectDisposedException(nameof(TempArray<T>));

    /// <summary>
    /// Allocates an array of exactly <paramref name="length"/> items.
    /// </summary>
    public static TempArray<T> Alloc(int length) => AllocExact(length);

    public static TempArray<T> AllocExact(int length) {
        if (length < 0)
            throw new ArgumentOutOfRangeException(nameof(length));

        return new TempArray<T>(Take(length));
    }

    public static TempArray<T> AllocExact(int length, out T[] array) {
        var result = AllocExact(length);
        array = result.Array;
        return result;
    }

    /// <summary>
    /// Allocates an array of exactly the source's length holding a copy of its items.
    /// </summary>
    public static TempArray<T> AllocExact(T[] copyFrom) {
        if (copyFrom == null)
            throw new ArgumentNullException(nameof(copyFrom));

        var result = AllocExact(copyFrom.Length);
        System.Array.Copy(copyFrom, result.Array, copyFrom.Length);
        return result;
    }

    /// <summary>
    /// Allocates an array of at least <paramref name="minLength"/> items.
    /// </summary>
    public static TempArray<T> AllocMin(int minLength, out T[] array) {
        if (minLength < 0)
            throw new ArgumentOutOfRangeException(nameof(minLength));

        int length = minLength <= 1 ? minLength : (int)Math.Min(System.Numerics.BitOperations.RoundUpToPowerOf2((uint)minLength), int.MaxValue);
        var result = new TempArray<T>(Take(length));
        array = result.Array;
        return result;
    }

    public void Dispose() {
        T[]? array = _array;
        if (array == null)
            return;

        _array = null;
        if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
            System.Array.Clear(array);

        lock (s_free) {
            if (!s_free.TryGetValue(array.Length, out var stack))
                s_free[array.Length] = stack = new Stack<T[]>();
            stack.Push(array);
        }
    }

    private static T[] Take(int length) {
        lock (s_free) {
            if (s_free.TryGetValue(length, out var stack) && stack.Count > 0)
                return stack.Pop();
        }
        return new T[length];
    }
}
