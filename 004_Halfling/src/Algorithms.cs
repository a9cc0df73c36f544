using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Halfling;

/// <summary>
/// General algorithms over sequences and shapes.
/// </summary>
public static partial class Algorithms {
    /// <summary>
    /// The index of the first item matching <paramref name="match"/>, counting in enumeration
    /// order, or -1 when none does.
    /// </summary>
    public static int FindIndex<T>(IEnumerable<T> items, Predicate<T> match) {
        if (items == null)
            throw new ArgumentNullException(nameof(items));
        if (match == null)
            throw new ArgumentNullException(nameof(match));

        int index = 0;
        foreach (T item in items) {
            if (match(item))
                return index;
            index++;
        }
        return -1;
    }

    /// <summary>
    /// The index of the first item equal to <paramref name="value"/>, or -1 when none is.
    /// </summary>
    public static int IndexOf<T>(IEnumerable<T> items, T value) {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        var comparer = EqualityComparer<T>.Default;
        int index = 0;
        foreach (T item in items) {
            if (comparer.Equals(item, value))
                return index;
            index++;
        }
        return -1;
    }

    /// <summary>
    /// The items as "[a, b, c]", null items as "null".
    /// </summary>
    public static string ToString(IEnumerable items) {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        var sb = new StringBuilder("[");
        bool first = true;
        foreach (object? item in items) {
            if (!first)
                sb.Append(", ");
            sb.Append(item?.ToString() ?? "null");
            first = false;
        }
        return sb.Append(']').ToString();
    }
}
