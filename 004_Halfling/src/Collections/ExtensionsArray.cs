using System.Diagnostics.CodeAnalysis;
using System;

namespace Halfling.Collections
{
    /// <summary>
    /// Extension methods for arrays.
    /// </summary>
    public static class ExtensionsArray
    {
        /// <summary>
        /// The index of the first element equal to <paramref name="item"/>, or -1 when there is none.
        /// </summary>
        public static int IndexOf<T>(this T[] array, T item) => Array.IndexOf(array, item);

        /// <summary>
        /// The index of the first element that matches, or -1 when there is none.
        /// </summary>
        public static int FindIndex<T>(this T[] array, Predicate<T> match) => Array.FindIndex(array, match);

        /// <summary>
        /// The first element that matches, if any.
        /// </summary>
        public static bool TryFind<T>(this T[] array, Predicate<T> match, [MaybeNullWhen(false)] out T found)
        {
            int index = Array.FindIndex(array, match);
            found = index >= 0 ? array[index] : default;
            return index >= 0;
        }
    }
}
