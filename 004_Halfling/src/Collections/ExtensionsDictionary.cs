using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Halfling.Collections
{
    /// <summary>
    /// Extensions over the concrete Dictionary types, so their struct enumerators are used directly
    /// without boxing through an interface.
    /// </summary>
    public static class ExtensionsDictionary
    {
        /// <summary>
        /// Gets any of the items from a <see cref="Dictionary{TKey,TValue}"/>.
        /// The dictionary must not be empty.
        /// </summary>
        /// <typeparam name="TKey">Type of the <see cref="Dictionary{TKey,TValue}"/> key.</typeparam>
        /// <typeparam name="TValue">Type of the <see cref="Dictionary{TKey,TValue}"/> value.</typeparam>
        /// <param name="dict">The <see cref="Dictionary{TKey,TValue}"/> instance to get item from.</param>
        /// <returns><see cref="KeyValuePair{TKey,TValue}"/> containing a <see cref="Dictionary{TKey,TValue}"/> stored value.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static KeyValuePair<TKey, TValue> GetAnyItem<TKey, TValue>(this Dictionary<TKey, TValue> dict)
        {
            if (dict == null)
                throw new ArgumentNullException(nameof(dict));

            // "Any" means whatever the enumerator yields first. Dictionary gives no ordering
            // guarantee, so callers must not depend on which entry comes back. The using block
            // disposes the struct enumerator.
            using (Dictionary<TKey, TValue>.Enumerator enumerator = dict.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    throw new InvalidOperationException("Dictionary is empty.");

                return enumerator.Current;
            }
        }

        /// <summary>
        /// Gets any of the keys from a <see cref="Dictionary{TKey,TValue}.KeyCollection"/>.
        /// The key collection must not be empty.
        /// </summary>
        /// <typeparam name="TKey">Type of the <see cref="Dictionary{TKey,TValue}.KeyCollection"/> key.</typeparam>
        /// <typeparam name="TValue">Type of the <see cref="Dictionary{TKey,TValue}.KeyCollection"/> value.</typeparam>
        /// <param name="dict">The <see cref="Dictionary{TKey,TValue}.KeyCollection"/> instance to get item from.</param>
        /// <returns>Key from a <see cref="Dictionary{TKey,TValue}.KeyCollection"/>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TKey GetAnyItem<TKey, TValue>(this Dictionary<TKey, TValue>.KeyCollection dict)
        {
            if (dict == null)
                throw new ArgumentNullException(nameof(dict));

            // Same rule for keys: the first key enumerated, in no defined order. An empty
            // collection throws InvalidOperationException rather than returning default.
            using (Dictionary<TKey, TValue>.KeyCollection.Enumerator enumerator = dict.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    throw new InvalidOperationException("Dictionary is empty.");

                return enumerator.Current;
            }
        }

        /// <summary>
        /// Gets any of the values from a <see cref="Dictionary{TKey,TValue}.ValueCollection"/>.
        /// The value collection must not be empty.
        /// </summary>
        /// <typeparam name="TKey">Type of the <see cref="Dictionary{TKey,TValue}.ValueCollection"/> key.</typeparam>
        /// <typeparam name="TValue">Type of the <see cref="Dictionary{TKey,TValue}.ValueCollection"/> value.</typeparam>
        /// <param name="dict">The <see cref="Dictionary{TKey,TValue}.ValueCollection"/> instance to get item from.</param>
        /// <returns>Value from a <see cref="Dictionary{TKey,TValue}.ValueCollection"/>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TValue GetAnyItem<TKey, TValue>(this Dictionary<TKey, TValue>.ValueCollection dict)
        {
            if (dict == null)
                throw new ArgumentNullException(nameof(dict));

            // Same rule for values. Values may repeat, and only one value is returned.
            using (Dictionary<TKey, TValue>.ValueCollection.Enumerator enumerator = dict.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    throw new InvalidOperationException("Dictionary is empty.");

                return enumerator.Current;
            }
        }

        /// <summary>
        /// Check for existence of <paramref name="key" />-<paramref name="value" /> pair in the provided <paramref name="dict" />.
        /// </summary>
        /// <param name="dict">The provided dictionary.</param>
        /// <param name="key">The key to look for.</param>
        /// <param name="value">The value to look for.</param>
        /// <typeparam name="TKey">The dictionary's key type.</typeparam>
        /// <typeparam name="TValue">The dictionary's value type. Must implement <see cref="IEquatable{TValue}" />.</typeparam>
        /// <returns>True when the <paramref name="key" />-<paramref name="value" /> pair was found in the given <paramref name="dict" />.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Contains<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue value)
            where TValue : IEquatable<TValue>
        {
            if (dict == null)
                throw new ArgumentNullException(nameof(dict));

            // Both parts must match, so a present key holding a different value gives false. The
            // value is compared through IEquatable<TValue>.Equals, not through the dictionary's
            // key comparer. A null key makes TryGetValue throw ArgumentNullException.
            return dict.TryGetValue(key, out TValue actualvalue)
                   && actualvalue.Equals(value);
        }

        /// <summary>
        /// Removes every entry matching the predicate; returns how many were removed.
        /// </summary>
        public static int RemoveAll<TKey, TValue>(this Dictionary<TKey, TValue> dict, Func<KeyValuePair<TKey, TValue>, bool> match) where TKey : notnull
        {
            if (dict == null)
                throw new ArgumentNullException(nameof(dict));
            if (match == null)
                throw new ArgumentNullException(nameof(match));

            var toRemove = new List<TKey>();
            foreach (var pair in dict)
            {
                if (match(pair))
                    toRemove.Add(pair.Key);
            }
            foreach (TKey key in toRemove)
                dict.Remove(key);
            return toRemove.Count;
        }
    }
}
