using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Halfling.Collections
{
    /// <summary>A collection that can be efficiently searched by both key and value.</summary>
    /// <typeparam name="TKey">The type of key.</typeparam>
    /// <typeparam name="TValue">The type of value.</typeparam>
    /// <remarks><para>A reversible dictionary is an enhancement over a regular dictionary
    ///     allowing searching by value.
    ///     Several keys may share the same value; looking up a value returns all keys
    ///     associated with it.</para></remarks>
    public class ReversibleDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary, IReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>Gets the number of key/value pairs in the collection.</summary>
        public int Count
        {
            // Each key appears once in _forward, so this is the pair count. _reverse.Count is the
            // number of distinct values.
            get { return _forward.Count; }
        }


        /// <summary>Gets the value for a particular key.</summary>
        /// <param name="key">The key to get teh value for.</param>
        /// <returns>The value associated with the given key.</returns>
        /// <exception cref="KeyNotFoundException">The given key does not exist in the
        ///     collection.</exception>
        public TValue this[ TKey key ]
        {
            get
            {
                return _forward[ key ];
            }

            set
            {
                // Invariant kept by every mutator: each forward pair (k, v) has k in _reverse[v],
                // and no reverse set is left empty.
                if (_forward.TryGetValue(key, out TValue oldValue))
                {
                    // Key was already in the collection, remove the old reverse mapping
                    // and add a new reverse mapping.
                    if (!ValueComparer.Equals(value, oldValue))
                    {
                        // Only do this processing if the values are not equal, otherwise
                        // there's nothing to do.
                        bool found = _reverse.TryGetValue(value, out HashSet<TKey>? newKeySet);
                        _forward[key] = value;

                        // The old value's set must exist because of the invariant. The key is
                        // moved out of it before it is added to the new value's set.
                        HashSet<TKey> oldKeySet = _reverse[oldValue];
                        bool success = oldKeySet.Remove(key);
                        // An emptied set is dropped so that ContainsValue and Reversed stop
                        // reporting a value no key holds.
                        if (oldKeySet.Count == 0)
                        {
                            success = _reverse.Remove(oldValue);
                        }

                        // New sets use KeyComparer so that key membership in _reverse matches key
                        // equality in _forward.
                        if (!found)
                        {
                            _reverse.Add(value, newKeySet = new HashSet<TKey>(KeyComparer));
                        }

                        // The key was just removed from the old set and the values differ, so it
                        // cannot already be in this set.
                        success = newKeySet!.Add(key);
                    }
                }
                else
                {
                    // Key is not in the collection, add a new key/value pair.
                    Add(key, value);
                }
            }
        }


        /// <summary>Gets the value for a particular key.</summary>
        /// <param name="key">The key to get teh value for.</param>
        /// <returns>The value associated with the given key.</returns>
        /// <exception cref="KeyNotFoundException">The given key does not exist in the
        ///     collection.</exception>
        object IDictionary.this[ object key ]
        {
            get
            {
                // A key or value of the wrong runtime type throws InvalidCastException from these
                // casts.
                return this[ (TKey)key ];
            }

            set
            {
                this[ (TKey)key ] = (TValue)value;
            }
        }


        /// <summary>Gets the keys in the dictionary.</summary>
        public Dictionary<TKey, TValue>.KeyCollection Keys
        {
            get { return _forward.Keys; }
        }


        /// <summary>Gets the keys in the dictionary.</summary>
        ICollection<TKey> IDictionary<TKey, TValue>.Keys
        {
            get { return Keys; }
        }


        /// <summary>Gets the keys in the dictionary.</summary>
        ICollection IDictionary.Keys
        {
            get { return Keys; }
        }


        /// <summary>Gets the keys in the dictionary.</summary>
        System.Collections.Generic.IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys
        {
            get { return Keys; }
        }


        /// <summary>Gets the values in the dictionary.</summary>
        public Dictionary<TKey, TValue>.ValueCollection Values
        {
            get { return _forward.Values; }
        }


        /// <summary>Gets the values in the dictionary.</summary>
        ICollection IDictionary.Values
        {
            get { return Values; }
        }


        /// <summary>Gets the values in the dictionary.</summary>
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values
        {
            get { return Values; }
        }


        /// <summary>Gets the values in the dictionary.</summary>
        ICollection<TValue> IDictionary<TKey, TValue>.Values
        {
            get { return Values; }
        }


        /// <summary>Always 'false' for this implementation.</summary>
        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
        {
            get { return false; }
        }


        /// <summary>Always 'false' for this implementation.</summary>
        bool IDictionary.IsReadOnly
        {
            get { return false; }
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


        bool IDictionary.IsFixedSize
        {
            get { return false; }
        }


        /// <summary>Gets the equality comparer used to determine uniqueness of keys.</summary>
        public IEqualityComparer<TKey> KeyComparer
        {
            // These comparers come from the inner dictionaries. A null passed to the constructor
            // shows up here as the default comparer.
            get { return _forward.Comparer; }
        }


        /// <summary>Gets the equality comparer used to determine uniqueness of values.</summary>
        public IEqualityComparer<TValue> ValueComparer
        {
            get { return _reverse.Comparer; }
        }


        /// <summary>Gets a wrapper for the reverse key -> value access of the collection.</summary>
        public ReversedDictionary Reversed
        {
            get
            {
                // The view is created once and reused. It reads _reverse directly, so it always
                // reflects later changes.
                if (p_reversed is null)
                {
                    // We do lazy loading.
                    p_reversed = new ReversedDictionary(this);
                }

                return p_reversed;
            }
        }


        /// <summary>Creates a reversible dictionary with the default equality comparers.</summary>
        public ReversibleDictionary()
        {
            // Both maps use the default comparers for their own key types.
            _forward = new Dictionary<TKey, TValue>();
            _reverse = new Dictionary<TValue, HashSet<TKey>>();
        }


        /// <summary>Creates a reversible dictionary with the default equality comparers,
        ///     and then adds all the key/value pairs in the given data.</summary>
        /// <param name="dictionary">The key/value pairs to add to the dictionary.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is 'null'.</exception>
        public ReversibleDictionary(System.Collections.Generic.IEnumerable<KeyValuePair<TKey, TValue>> dictionary)
            : this()
        {
            // A duplicate key in the input throws ArgumentException from Add partway through. The
            // pairs before it have already been added.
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
        public ReversibleDictionary(IEqualityComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
        {
            // A null comparer makes Dictionary fall back to the default comparer for that type.
            _forward = new Dictionary<TKey, TValue>(keyComparer);
            _reverse = new Dictionary<TValue, HashSet<TKey>>(valueComparer);
        }


        /// <summary>Creates a reversible dictionary with specific equality comparers,
        ///     and then adds all the key/value pairs in the given data.</summary>
        /// <param name="dictionary">The key/value pairs to add to the dictionary.</param>
        /// <param name="keyComparer">The comparer to use for keys.</param>
        /// <param name="valueComparer">The comparer to use for values.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is 'null'.</exception>
        public ReversibleDictionary(System.Collections.Generic.IEnumerable<KeyValuePair<TKey, TValue>> dictionary,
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
        /// <exception cref="ArgumentException">A value with the same key
        ///     already exists in the dictionary.</exception>
        public void Add(TKey key, TValue value)
        {
            // See if the set exists in the reverse dictionary; it is created below if not.
            bool found = _reverse.TryGetValue(value, out HashSet<TKey>? keySet);

            // The forward add will throw if the key already exists.
            _forward.Add(key, value);

            if (!found)
            {
                // The key set gets KeyComparer, the same equality the forward map uses.
                _reverse.Add(value, keySet = new HashSet<TKey>(KeyComparer));
            }

            // The forward add succeeded, so this key is new and the set cannot already contain it.
            bool success = keySet!.Add(key);
        }


        /// <summary>Adds a key/value pair to the dictionary.</summary>
        /// <param name="item">The key/value pair to add.</param>
        /// <exception cref="ArgumentException">A value with the same key
        ///     already exists in the dictionary.</exception>
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }


        /// <summary>Adds a key/value pair to the dictionary.</summary>
        /// <param name="key">The key of the key/value pair to add.</param>
        /// <param name="value">The value of the key/value pair to add.</param>
        /// <exception cref="ArgumentException">A value with the same key
        ///     already exists in the dictionary.</exception>
        void IDictionary.Add(object key, object value)
        {
            Add((TKey)key, (TValue)value);
        }


        /// <summary>Removes every key/value pair that <paramref name="match"/> picks.</summary>
        /// <param name="match">Tells whether a pair is to be removed.</param>
        /// <returns>The number of pairs removed.</returns>
        public int RemoveAll(Func<KeyValuePair<TKey, TValue>, bool> match)
        {
            var matches = new List<TKey>();
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                if (match(pair))
                    matches.Add(pair.Key);
            }
            foreach (TKey key in matches)
                Remove(key);
            return matches.Count;
        }

        /// <summary>Removes a key from the collection.</summary>
        /// <param name="key">The key to remove.</param>
        /// <returns>Whether the key was removed.</returns>
        public bool Remove(TKey key)
        {
            // The value is read before removal because it is needed to find the key's reverse set.
            if (_forward.TryGetValue(key, out TValue value))
            {
                bool success = _forward.Remove(key);

                // Present by the invariant, since the key was in _forward.
                HashSet<TKey> keySet = _reverse[value];
                success = keySet.Remove(key);
                // The value is dropped once no key maps to it, so that ContainsValue turns false.
                if (keySet.Count == 0)
                {
                    _reverse.Remove(value);
                }

                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>Removes a value, and all keys associated with it, from the collection.</summary>
        /// <param name="value">The value to remove.</param>
        /// <returns>Whether the value was removed.</returns>
        public bool RemoveValue(TValue value)
        {
            if (_reverse.TryGetValue(value, out HashSet<TKey>? keySet))
            {
                // Every key in the set maps to this value, so each forward entry goes. For
                // example, value 7 held by keys a and b lowers Count by 2.
                foreach (TKey key in keySet)
                {
                    _forward.Remove(key);
                }

                bool success = _reverse.Remove(value);
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>Removes a key from the collection.</summary>
        /// <param name="item">The key/value pair to remove.</param>
        /// <returns>Whether the key was removed.</returns>
        /// <exception cref="InvalidOperationException">The specified value does not match
        ///     the value associated with the specified key.</exception>
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            if (_forward.TryGetValue(item.Key, out TValue value))
            {
                // A key present with a different value throws rather than returning false. Nothing
                // is removed in that case.
                if (!_reverse.Comparer.Equals(value, item.Value))
                {
                    throw new InvalidOperationException( "The specified value did not match the value associated with the specified key." );
                }

                bool success = _forward.Remove(item.Key);

                HashSet<TKey> keySet = _reverse[value];
                success = keySet.Remove(item.Key);
                if (keySet.Count == 0)
                {
                    _reverse.Remove(value);
                }

                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>Removes a key from the collection.</summary>
        /// <param name="key">The key to remove.</param>
        void IDictionary.Remove(object key)
        {
            // A missing key is ignored, and the bool result is discarded.
            Remove( (TKey)key );
        }


        /// <summary>Clears the collection.</summary>
        public void Clear()
        {
            // Both maps are cleared together to keep the invariant. Reversed then reads an empty
            // map.
            _forward.Clear();
            _reverse.Clear();
        }


        /// <summary>Gets an enumerator over each key/value pair.</summary>
        /// <returns>An enumerator over each key/value pair (in an unspecified order).</returns>
        public Dictionary<TKey, TValue>.Enumerator GetEnumerator()
        {
            return _forward.GetEnumerator();
        }


        /// <summary>Gets an enumerator over each key/value pair.</summary>
        /// <returns>An enumerator over each key/value pair (in an unspecified order).</returns>
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
        {
            // The struct enumerator is boxed by this cast. Dictionary's enumerator implements all
            // three interfaces, so every cast succeeds.
            return (IEnumerator<KeyValuePair<TKey, TValue>>)GetEnumerator();
        }


        /// <summary>Gets an enumerator over each key/value pair.</summary>
        /// <returns>An enumerator over each key/value pair (in an unspecified order).</returns>
        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return (IDictionaryEnumerator)GetEnumerator();
        }


        /// <summary>Gets an enumerator over each key/value pair.</summary>
        /// <returns>An enumerator over each key/value pair (in an unspecified order).</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)GetEnumerator();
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


        /// <summary>Determines whether a particular key/value pair is present in the dictionary.</summary>
        /// <param name="item">The key/value pair to check for.</param>
        /// <returns>'true' if the given key/value pair is present in the dictionary, otherwise 'false'.</returns>
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            // The stored value is compared with ValueComparer, the same equality the reverse map
            // uses.
            return _forward.TryGetValue(item.Key, out TValue value) &&
                   _reverse.Comparer.Equals(value, item.Value);
        }


        /// <summary>Determines whether a particular key/value pair is present in the dictionary.</summary>
        /// <param name="key">The key of the key/value pair to check for.</param>
        /// <returns>'true' if the given key/value pair is present in the dictionary, otherwise 'false'.</returns>
        bool IDictionary.Contains(object key)
        {
            // IDictionary.Contains tests keys only, so the value plays no part.
            return ContainsKey( (TKey) key );
        }


        /// <summary>Gets all keys associated with a particular value.</summary>
        /// <param name="value">The value to get the keys of.</param>
        /// <returns>The keys associated with the given value.</returns>
        /// <exception cref="KeyNotFoundException">The given value does not exist in the
        ///     collection.</exception>
        public IReadOnlyCollection<TKey> GetKeys(TValue value)
        {
            // Returns the live inner set, which changes with later adds and removes. An absent
            // value throws KeyNotFoundException.
            return _reverse[value];
        }


        /// <summary>Attempts to look up the value of a particular key.</summary>
        /// <param name="key">The key to look up.</param>
        /// <param name="value">Receives the value associated with the given key.</param>
        /// <returns>Whether the key was found.</returns>
        public bool TryGetValue(TKey key, out TValue value)
        {
            return _forward.TryGetValue( key, out value );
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
                // keys is null whenever the result is false.
                keys = default;
                return false;
            }
        }


        /// <summary>Copies the contents of the reversible dictionary to an array of
        ///     key/value pairs.</summary>
        /// <param name="array">The array to copy key/value pairs into.</param>
        /// <param name="arrayIndex">The index of the first array item to copy the key/value
        ///     pairs to.</param>
        /// <exception cref="ArgumentNullException"><paramref name="array"/>
        ///     is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="arrayIndex"/> is
        ///     less than zero.</exception>
        /// <exception cref="ArgumentException">The supplied <paramref name="array"/> is not
        ///     large enough to hold the entire collection.</exception>
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)_forward).CopyTo( array, arrayIndex );
        }


        /// <summary>Copies the contents of the reversible dictionary to an array of
        ///     key/value pairs.</summary>
        /// <param name="array">The array to copy key/value pairs into.</param>
        /// <param name="index">The index of the first array item to copy the key/value
        ///     pairs to.</param>
        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)_forward).CopyTo( array, index );
        }

        //=====================================================================
        #region Reversed

        /// <summary>A read-only dictionary that wraps the
        ///     original, to reverse the relationship to map values back to their
        ///     keys.</summary>
        public class ReversedDictionary : IReadOnlyDictionary<TValue, IReadOnlyCollection<TKey>>
        {
            /// <summary>Gets the number of key/value pairs in the collection.</summary>
            public int Count
            {
                // This counts distinct values, not pairs.
                get { return _reverse.Count; }
            }

            /// <summary>Gets the keys associated with a particular value.</summary>
            public IReadOnlyCollection<TKey> this[ TValue key ]
            {
                // An absent value throws KeyNotFoundException.
                get { return _reverse[ key ]; }
            }

            /// <summary>Gets the keys backing this dictionary.</summary>
            public IEnumerable<TValue> Keys
            {
                get { return _reverse.Keys; }
            }

            /// <summary>Gets the values backing this dictionary.</summary>
            public IEnumerable<IReadOnlyCollection<TKey>> Values
            {
                get { return _reverse.Values; }
            }


            /// <summary>Gets an enumerator over each key/value pair.</summary>
            /// <returns>An enumerator over each key/value pair (in an unspecified order).</returns>
            public IEnumerator<KeyValuePair<TValue, IReadOnlyCollection<TKey>>> GetEnumerator()
            {
                // Pairs are yielded lazily from the shared map. Changing the source collection
                // mid-enumeration makes the inner enumerator throw InvalidOperationException.
                foreach (var item in _reverse)
                {
                    yield return new KeyValuePair<TValue, IReadOnlyCollection<TKey>>( item.Key, item.Value );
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
            public bool ContainsKey(TValue key)
            {
                return _reverse.ContainsKey( key );
            }


            /// <summary>Tries to look up the key(s) associated with a particular value.</summary>
            /// <param name="key">The key to look up.</param>
            /// <param name="value">Receives the keys associated with the given value.</param>
            /// <returns>Whether the value was found.</returns>
            public bool TryGetValue(TValue key, [NotNullWhen(true)] out IReadOnlyCollection<TKey>? value)
            {
                if (_reverse.TryGetValue(key, out HashSet<TKey>? keySet))
                {
                    value = keySet;
                    return true;
                }
                else
                {
                    value = default;
                    return false;
                }
            }


            /// <summary>Initializes a new instance of this class.</summary>
            /// <param name="reversibleDictionary">The reversible dictionary to wrap.</param>
            /// <exception cref="ArgumentNullException"><paramref name="reversibleDictionary"/>
            ///     is 'null'.</exception>
            public ReversedDictionary(ReversibleDictionary<TKey, TValue> reversibleDictionary)
            {
                if (reversibleDictionary is null)
                {
                    throw new ArgumentNullException( nameof(reversibleDictionary) );
                }

                // The map itself is shared, not copied, so this view tracks every later change to
                // the owning dictionary.
                _reverse = reversibleDictionary._reverse;

                return;
            }


            /// <summary>The wrapped reverse dictionary, value -> key(s).</summary>
            private readonly Dictionary<TValue, HashSet<TKey>> _reverse;
        }


        #endregion Reversed

        //=====================================================================
        #region Fields

        /// <summary>The forward dictionary, key -> value.</summary>
        private Dictionary<TKey, TValue> _forward = default!;

        /// <summary>The reverse dictionary, value -> key(s).</summary>
        private Dictionary<TValue, HashSet<TKey>> _reverse = default!;

        /// <summary>The reverse dictionary wrapped such that it's read only.</summary>
        private ReversedDictionary? p_reversed;

        #endregion Fields
    }
}
