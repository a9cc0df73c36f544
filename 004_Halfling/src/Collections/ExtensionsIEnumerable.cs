using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections;

namespace Halfling.Collections
{
    /// <summary>
    /// Each cardinality helper stops enumerating as soon as the answer is known, so a sequence may
    /// be read only partially.
    /// </summary>
    public static class ExtensionsIEnumerable
    {
        /// <summary>
        /// Determines whether a sequence has no elements.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="enumerable" />.</typeparam>
        /// <param name="enumerable">The sequence to check for emptiness.</param>
        /// <returns><c>true</c> when the input sequence contains no elements; otherwise, <c>false</c>.</returns>
        public static bool None<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            // Only the first MoveNext runs, so a lazy sequence is not evaluated beyond its first
            // element.
            return !enumerable.GetEnumerator().MoveNext();
        }

        /// <summary>
        /// Determines whether a sequence has no elements satisfying given <paramref name="predicate" />.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="enumerable" />.</typeparam>
        /// <param name="enumerable">The sequence to check for emptiness.</param>
        /// <param name="predicate">The predicate to check the elements against.</param>
        /// <returns><c>true</c> when the input sequence contains no elements satisfying <paramref name="predicate" />; otherwise, <c>false</c>.</returns>
        public static bool None<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            return !enumerable.Any(predicate);
        }

        /// <summary>
        /// Determines whether a sequence has exactly one elements.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="enumerable" />.</typeparam>
        /// <param name="enumerable">The sequence to check for cardinality.</param>
        /// <returns><c>true</c> when the input sequence has exactly one element; otherwise, <c>false</c>.</returns>
        public static bool One<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            // isFirst records that one element has been seen. A second element returns false at
            // once, so an endless sequence still gets an answer. An empty sequence gives false.
            bool isFirst = false;
            foreach (T item in enumerable)
            {
                if (!isFirst)
                {
                    isFirst = true;
                    continue;
                }

                return false;
            }

            return isFirst;
        }

        /// <summary>
        /// Determines whether a sequence has exactly one elements satisfying given <paramref name="predicate" />.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="enumerable" />.</typeparam>
        /// <param name="enumerable">The sequence to check for cardinality.</param>
        /// <param name="predicate">The predicate to check the elements against.</param>
        /// <returns><c>true</c> when the input sequence has exactly one element matching <paramref name="predicate" />; otherwise, <c>false</c>.</returns>
        public static bool One<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            bool isFirst = false;
            foreach (T item in enumerable)
            {
                // Non-matching items are skipped. The scan stops at the second match, so predicate
                // is not called on any item after it.
                if (!predicate(item))
                    continue;

                if (!isFirst)
                {
                    isFirst = true;
                    continue;
                }

                return false;
            }

            return isFirst;
        }

        /// <summary>
        /// Returns the only element of a sequence, or a default value if the sequence is empty
        /// or contains more than one element.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="enumerable" />.</typeparam>
        /// <param name="enumerable">The sequence to return the single element of.</param>
        /// <returns>The single element of the input sequence, or <c>default(T)</c> if the sequence does not contain exactly one element.</returns>
        public static T? SoloOrDefault<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            // Unlike Enumerable.SingleOrDefault, more than one element returns default instead of
            // throwing. A sole element equal to default(T) cannot be told apart from an empty or
            // crowded sequence.
            T result = default;
            bool solved = false;

            foreach (T item in enumerable)
            {
                if (!solved)
                {
                    solved = true;
                    result = item;
                    continue;
                }

                return default;
            }

            return result;
        }

        /// <summary>
        /// Returns the only element of a sequence, or a provided default value if the sequence is empty
        /// or contains more than one element.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="enumerable" />.</typeparam>
        /// <param name="enumerable">The sequence to return the single element of.</param>
        /// <param name="defaultValue">The value that is returned in case of sequence not containing exactly one element.</param>
        /// <returns>The single element of the input sequence, or <paramref name="defaultValue" /> if the sequence does not contain exactly one element.</returns>
        public static T SoloOrDefault<T>(this IEnumerable<T> enumerable, T defaultValue)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            bool solved = false;
            // result starts as defaultValue, so an empty sequence returns it unchanged.
            T result = defaultValue;

            foreach (T item in enumerable)
            {
                if (!solved)
                {
                    solved = true;
                    result = item;
                    continue;
                }

                return defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Returns the only element of a sequence that satisfies a specified <paramref name="predicate" />, or a default
        /// value if no element or more than one element satisfies the <paramref name="predicate" />.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="enumerable" />.</typeparam>
        /// <param name="enumerable">The sequence to return the single element of.</param>
        /// <param name="predicate">The predicate to check elements against.</param>
        /// <returns>
        /// The single element of the input sequence that satisfies the condition in predicate,
        /// or default(T) if not exactly one such element is found.
        /// </returns>
        public static T? SoloOrDefault<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            // These are the same rules as the overload without a predicate, counted over matching
            // elements only. Zero matches, or two or more, give default.
            T result = default;
            bool solved = false;

            foreach (T item in enumerable)
            {
                if (!predicate(item))
                    continue;

                if (!solved)
                {
                    solved = true;
                    result = item;
                    continue;
                }

                return default;
            }

            return result;
        }

        /// <summary>
        /// Returns the only element of a sequence that satisfies a specified <paramref name="predicate" />, or a provided default
        /// value if no element or more than one element satisfies the <paramref name="predicate" />.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="enumerable" />.</typeparam>
        /// <param name="enumerable">The sequence to return the single element of.</param>
        /// <param name="predicate">The predicate to check elements against.</param>
        /// <param name="defaultValue">The value that is returned in case of not exactly one element satisfying the predicate.</param>
        /// <returns>The single element of the input sequence that satisfies the condition in predicate, or <paramref name="defaultValue" /> if not exactly one such element is found.</returns>
        public static T SoloOrDefault<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate, T defaultValue)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            bool solved = false;
            T result = defaultValue;

            foreach (T item in enumerable)
            {
                if (!predicate(item))
                    continue;

                if (!solved)
                {
                    solved = true;
                    result = item;
                    continue;
                }

                return defaultValue;
            }

            return result;
        }
        
        /// <summary>
        /// Generates hash code of a given sequence. Uses ordering.
        /// </summary>
        /// <param name="enumerable">Source sequence.</param>
        /// <returns>Hash code.</returns>
        public static int GetSequenceHashCode(this IEnumerable enumerable)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            // The hash depends on order: each step multiplies the running value by 23 before
            // adding the next item's hash. It wraps on overflow unless checked arithmetic is
            // enabled. With Int32 items [1, 2]: 17*23+1 = 392, then 392*23+2 = 9018, while [2, 1]
            // gives 9040. An empty sequence returns 17. A null item adds 0 but still shifts the
            // result.
            int result = 17;

            foreach (object? item in enumerable)
            {
                int itemhash = item?.GetHashCode() ?? 0;

                result = result * 23 + itemhash;
            }

            return result;
        }

        /// <summary>
        /// Checks if two sequences are unordered-equal.
        /// Unordered-equal means that both sequences have same items, but not necessary in the same order.
        /// </summary>
        /// <typeparam name="T">The type of the elements of input sequences.</typeparam>
        /// <param name="first">Input sequence.</param>
        /// <param name="second">Input sequence to be compared to <paramref name="first" />.</param>
        /// <param name="comparer">An <see cref="IEqualityComparer{T}" /> to compare values.</param>
        /// <returns><c>true</c> if the two source sequences contain the same elements the same number of times; otherwise, <c>false</c>.</returns>
        public static bool UnorderedEqual<T>(this IEnumerable<T> first, IEnumerable<T> second, IEqualityComparer<T>? comparer = null)
        {
            if (first == null)
                throw new ArgumentNullException(nameof(first));
            if (second == null)
                throw new ArgumentNullException(nameof(second));

            // Counts how often each item occurs, using the given comparer or the default one, so
            // duplicates matter. A null element makes the dictionary throw ArgumentNullException.
            var count = new Dictionary<T, int>(comparer ?? EqualityComparer<T>.Default);

            // Put every value from 1st sequence to the set
            foreach (T value in first)
                if (count.TryGetValue(value, out int existing))
                    count[value] = existing + 1;
                else
                    count.Add(value, 1);

            // For every value from 2nd sequence, check if they're all present in the set
            foreach (T value in second)
                if (count.TryGetValue(value, out int existing))
                    count[value] = existing - 1;
                else
                    return false;

            // A count left above zero means first had more copies, and below zero means second had
            // more. Example: first [a, a, b] and second [a, b, b] leave a=1 and b=-1, so the
            // result is false. Two empty sequences are equal.
            return count.Values.All(c => c == 0);
        }
    }
}
