using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Collections
{
    /// <summary>A collection that can be efficiently searched by both key and value,
    ///     and allows multiple keys with the same value, and vice-versa.</summary>
    /// <typeparam name="TKey">The type of key.</typeparam>
    /// <typeparam name="TValue">The type of value.</typeparam>
    /// <remarks><para>A reversible multidictionary is an enhancement over a regular dictionary
    ///     allowing searching by value, with support for multiple values and keys with the
    ///     same value.</para></remarks>
    public class ReversibleMultiDictionary<TKey, TValue> : ICollection<KeyValuePair<TKey, TValue>>, ICollection, IReadOnlyCollection<KeyValuePair<TKey, TValue>>
    {
        /// <summary>Gets the number of key/value pairs in the collection.</summary>
        public int Count { get; private set; }


        /// <summary>Gets all values for a particular key.</summary>
        /// <param name="key">The key to get teh value for.</param>
        /// <returns>The values associated with the given key.</returns>
        /// <exception cref="KeyNotFoundException">The given key does not exist in the
        ///     collection.</exception>
        public IReadOnlyCollection<TValue> this[ TKey key ]
        {
            // Returns the live value set for the key. An absent key throws KeyNotFoundException.
            get { return _forward[ key ]; }
        }


        /// <summary>Gets the keys in the collection.</summary>
        public IReadOnlyCollection<TKey> Keys
        {
            // A key appears here once, however many values it holds.
            get { return _forward.Keys; }
        }


        /// <summary>Gets the values in the collection.</summary>
        public IReadOnlyCollection<TValue> Values
        {
            // These are the distinct values. A value shared by several keys appears once.
            get { return _reverse.Keys; }
        }


        /// <summary>Gets the equality comparer used to determine uniqueness of keys.</summary>
        public IEqualityComparer<TKey> KeyComparer
        {
            get { return _forward.Comparer; }
        }


        /// <summary>Gets the equality comparer used to determine uniqueness of values.</summary>
        public IEqualityComparer<TValue> ValueComparer
        {
            get { return _reverse.Comparer; }
        }


        /// <summary>Gets a value used to synchronize access to this collection from multiple
        ///     threads.</summary>
        object ICollection.SyncRoot
        {
            // Both maps change together, so the forward map's root serves for the whole
            // collection.
            get { return ((ICollection)_forward).SyncRoot; }
        }


        /// <summary>Always 'false' for this implementation.</summary>
        bool ICollection.IsSynchronized
        {
            get { return false; }
        }


        /// <summary>Always 'false' for this implementation.</summary>
        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
        {
            get { return false; }
        }


        /// <summary>Creates a reversible dictionary with the default equality comparers.</summary>
        public ReversibleMultiDictionary()
        {
            _forward = new Dictionary<TKey, HashSet<TValue>>();
            _reverse = new Dictionary<TValue, HashSet<TKey>>();
        }


        /// <summary>Creates a reversible dictionary with the default equality comparers,
        ///     and then adds all the key/value pairs in the given data.</summary>
        /// <param name="dictionary">The key/value pairs to add to the dictionary.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is 'null'.</exception>
        public ReversibleMultiDictionary(System.Collections.Generic.IEnumerable<KeyValuePair<TKey, TValue>> dictionary)
            : this()
        {
            if (dictionary is null)
            {
                throw new ArgumentNullException( nameof(dictionary) );
            }

            foreach (KeyValuePair<TKey, TValue> kv in dictionary)
            {
                Add(kv.Key, kv.Value);
            }
        }


        /// <summary>Creates a reversible dictionary with specific equality comparers.</summary>
        /// <param name="keyComparer">The comparer to use for keys.</param>
        /// <param name="valueComparer">The comparer to use for values.</param>
        public ReversibleMultiDictionary(IEqualityComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
        {
            // A null comparer makes Dictionary fall back to the default comparer for that type.
            _forward = new Dictionary<TKey, HashSet<TValue>>(keyComparer);
            _reverse = new Dictionary<TValue, HashSet<TKey>>(valueComparer);
        }


        /// <summary>Creates a reversible dictionary with specific equality comparers,
        ///     and then adds all the key/value pairs in the given data.</summary>
        /// <param name="dictionary">The key/value pairs to add to the dictionary.</param>
        /// <param name="keyComparer">The comparer to use for keys.</param>
        /// <param name="valueComparer">The comparer to use for values.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is 'null'.</exception>
        public ReversibleMultiDictionary(System.Collections.Generic.IEnumerable<KeyValuePair<TKey, TValue>> dictionary,
                                         IEqualityComparer<TKey> keyComparer,
                                         IEqualityComparer<TValue> valueComparer)
            : this(keyComparer, valueComparer)
        {
            if (dictionary is null)
            {
                throw new ArgumentNullException(nameof(dictionary));
            }

            foreach (KeyValuePair<TKey, TValue> kv in dictionary)
            {
                Add(kv.Key, kv.Value);
            }
        }


        /// <summary>Adds a key/value pair to the dictionary.</summary>
        /// <param name="key">The key of the key/value pair to add.</param>
        /// <param name="value">The value of the key/value pair to add.</param>
        /// <exception cref="ArgumentException">A value with the same key/value pair
        ///     already exists in the dictionary.</exception>
        public void Add(TKey key, TValue value)
        {
            // Find the hash set for the specified key, creating it if not present.
            if (!_forward.TryGetValue(key, out HashSet<TValue>? valueSet))
            {
                // A freshly created set is empty, so the add below succeeds. If the pair is a
                // duplicate, the set already existed and was non-empty. Either way no empty set is
                // left behind.
                _forward.Add(key, valueSet = new HashSet<TValue>(ValueComparer));
            }

            // The forward add will throw if the key/value pair already exists.
            bool success = valueSet.Add(value);
            // The throw comes before the reverse map and Count are touched, so a duplicate leaves
            // the collection unchanged.
            if (!success)
            {
                throw new ArgumentException( "The same key/value pair already exists." );
            }

            // See if the set exists in the reverse dictionary, creating it if not.
            if (!_reverse.TryGetValue(value, out HashSet<TKey>? keySet))
            {
                // The key set gets KeyComparer, the same equality the forward map uses.
                _reverse.Add(value, keySet = new HashSet<TKey>(KeyComparer));
            }

            // Count is tracked by hand because neither map counts pairs. For example, {a→{1,2},
            // b→{1}} gives _forward.Count 2 and _reverse.Count 2, but Count 3.
            success = keySet.Add(key);

            // Adjust count.
            Count++;
        }


        /// <summary>Adds a key/value pair to the dictionary.</summary>
        /// <param name="item">The key/value pair to add.</param>
        /// <exception cref="ArgumentException">A value with the same key/value pair already
        ///     exists in the dictionary.</exception>
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }


        /// <summary>Removes every key/value pair that <paramref name="match"/> picks.</summary>
        /// <param name="match">Tells whether a pair is to be removed.</param>
        /// <returns>The number of pairs removed.</returns>
        public int RemoveAll(Func<KeyValuePair<TKey, TValue>, bool> match)
        {
            var matches = new List<KeyValuePair<TKey, TValue>>();
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                if (match(pair))
                    matches.Add(pair);
            }
            foreach (KeyValuePair<TKey, TValue> pair in matches)
                Remove(pair.Key, pair.Value);
            return matches.Count;
        }

        /// <summary>Removes a value from a particular key.</summary>
        /// <param name="key">The key to remove the value from.</param>
        /// <param name="value">The value to remove.</param>
        /// <returns>Whether key/value pair was removed.</returns>
        public bool Remove(TKey key, TValue value)
        {
            if (_forward.TryGetValue(key, out HashSet<TValue>? valueSet))
            {
                // False means the pair is absent. Nothing else is changed and Count stays as is.
                if (valueSet.Remove(value))
                {
                    // Emptied sets are removed from both maps so that ContainsKey and
                    // ContainsValue only see live pairs.
                    if (valueSet.Count == 0)
                    {
                        _forward.Remove(key);
                    }

                    // Present by the invariant, since the pair existed in _forward.
                    HashSet<TKey> keySet = _reverse[value];
                    bool success = keySet.Remove(key);
                    if (keySet.Count == 0)
                    {
                        _reverse.Remove(value);
                    }

                    // Modify count.
                    Count--;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>Removes a value from a particular key.</summary>
        /// <param name="item">The key and value to remove.</param>
        /// <returns>Whether key/value pair was removed.</returns>
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            return Remove(item.Key, item.Value);
        }


        /// <summary>Removes all values for a particular key.</summary>
        /// <param name="key">The key to remove.</param>
        /// <returns>Whether the key was removed.</returns>
        public bool RemoveKey(TKey key)
        {
            if (_forward.TryGetValue(key, out HashSet<TValue>? valueSet))
            {
                // The removed set is never modified afterwards. Iterating it is therefore safe,
                // and its Count is exactly the number of pairs dropped.
                bool success = _forward.Remove(key);

                foreach (TValue value in valueSet)
                {
                    HashSet<TKey> keySet = _reverse[value];
                    success = keySet.Remove(key);
                    // Each value loses only this key. The value stays while other keys still hold
                    // it.
                    if (keySet.Count == 0)
                    {
                        _reverse.Remove(value);
                    }
                }

                // Modify count.
                Count -= valueSet.Count;
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>Removes <i>all keys</i> for a particular value.</summary>
        /// <param name="value">The value to remove any keys for.</param>
        /// <returns>Whether the value was removed.</returns>
        public bool RemoveValue(TValue value)
        {
            if (_reverse.TryGetValue(value, out HashSet<TKey>? keySet))
            {
                // Mirror of RemoveKey: keySet stays untouched, so keySet.Count is the number of
                // pairs removed.
                bool success = _reverse.Remove(value);

                foreach (TKey key in keySet)
                {
                    HashSet<TValue> valueSet = _forward[key];
                    success = valueSet.Remove(value);
                    if (valueSet.Count == 0)
                    {
                        _forward.Remove(key);
                    }
                }

                // Modify count.
                Count -= keySet.Count;
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>Clears the collection.</summary>
        public void Clear()
        {
            _forward.Clear();
            _reverse.Clear();
            // Count has no backing map, so it must be reset along with the maps.
            Count = 0;
        }


        /// <summary>Gets an enumerator over each key/value pair.</summary>
        /// <returns>An enumerator over each key/value pair (in an unspecified order).</returns>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Pairs come grouped by key, in dictionary order. Changing the collection
            // mid-enumeration throws InvalidOperationException.
            foreach (var (key, valeSet) in _forward)
            {
                foreach (TValue value in valeSet)
                {
                    yield return new KeyValuePair<TKey, TValue>(key, value);
                }
            }
        }


        /// <summary>Gets an enumerator over each key/value pair.</summary>
        /// <returns>An enumerator over each key/value pair (in an unspecified order).</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>Determines whether a particular key is present in the dictionary.</summary>
        /// <param name="key">The key to check for.</param>
        /// <returns>'true' if the given key is present in the dictionary, otherwise 'false'.</returns>
        public bool ContainsKey(TKey key)
        {
            return _forward.ContainsKey(key);
        }


        /// <summary>Determines whether a particular value is present in the dictionary.</summary>
        /// <param name="value">The value to check for.</param>
        /// <returns>'true' if the given value is present in the dictionary, otherwise 'false'.</returns>
        public bool ContainsValue(TValue value)
        {
            return _reverse.ContainsKey(value);
        }


        /// <summary>Determines whether a particular value is present in the dictionary.</summary>
        /// <param name="key">The key to check for.</param>
        /// <param name="value">The value to check for.</param>
        /// <returns>'true' if the given value is present in the dictionary, otherwise 'false'.</returns>
        public bool Contains(TKey key, TValue value)
        {
            // Membership uses the set's ValueComparer.
            return _forward.TryGetValue(key, out HashSet<TValue>? valueSet) && valueSet.Contains(value);
        }


        /// <summary>Determines whether a particular key/value pair is present in the dictionary.</summary>
        /// <param name="item">The key/value pair to check for.</param>
        /// <returns>'true' if the given key/value pair is present in the dictionary, otherwise 'false'.</returns>
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            return Contains(item.Key, item.Value);
        }


        /// <summary>Gets all keys associated with a particular value.</summary>
        /// <param name="value">The value to get the keys of.</param>
        /// <returns>The keys associated with the given value.</returns>
        /// <exception cref="KeyNotFoundException">The given value does not exist in the
        ///     collection.</exception>
        public IReadOnlyCollection<TKey> GetKeys(TValue value)
        {
            return _reverse[value];
        }


        /// <summary>Attempts to look up the values of a particular key.</summary>
        /// <param name="key">The key to look up.</param>
        /// <param name="values">Receives all values associated with the given key, or 'null'
        ///     if the key does not exist.</param>
        /// <returns>Whether the key was found.</returns>
        public bool TryGetValues(TKey key, out IReadOnlyCollection<TValue>? values)
        {
            if (_forward.TryGetValue(key, out HashSet<TValue>? valueSet))
            {
                values = valueSet;
                return true;
            }
            else
            {
                // values is null whenever the result is false.
                values = default;
                return false;
            }
        }


        /// <summary>Looks up all keys associated with a particular value.</summary>
        /// <param name="value">The value to look up keys for.</param>
        /// <param name="keys">Receives the keys associated with the given value, or 'null'
        ///     if the value does not exist.</param>
        /// <returns>Whether the value was found.</returns>
        public bool TryGetKeys(TValue value, out IReadOnlyCollection<TKey>? keys)
        {
            if (_reverse.TryGetValue(value, out HashSet<TKey>? keySet))
            {
                keys = keySet;
                return true;
            }
            else
            {
                keys = default;
                return false;
            }
        }


        /// <summary>Copies the contents of the reversible dictionary to an array of
        ///     key/value pairs.</summary>
        /// <param name="array">The array to copy key/value pairs into.</param>
        /// <param name="arrayIndex">The index of the first array item to copy the key/value
        ///     pairs to.</param>
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            // Space is not checked up front. A short array is filled until the index runs past its
            // end, which throws IndexOutOfRangeException.
            foreach (KeyValuePair<TKey, TValue> item in this)
            {
                array[ arrayIndex++ ] = item;
            }
        }


        /// <summary>Copies the contents of the reversible dictionary to an array of
        ///     key/value pairs.</summary>
        /// <param name="array">The array to copy key/value pairs into.</param>
        /// <param name="index">The index of the first array item to copy the key/value
        ///     pairs to.</param>
        void ICollection.CopyTo(Array array, int index)
        {
            foreach (KeyValuePair<TKey, TValue> item in this)
            {
                // An array whose element type cannot hold KeyValuePair makes SetValue throw
                // InvalidCastException.
                array.SetValue( item, index++ );
            }
        }

        //=====================================================================
        #region Fields

        /// <summary>The forward dictionary, key -> value(s).</summary>
        private readonly Dictionary<TKey, HashSet<TValue>> _forward;

        /// <summary>The reverse dictionary, value -> key(s).</summary>
        private readonly Dictionary<TValue, HashSet<TKey>> _reverse;

        #endregion Fields
    }
}
