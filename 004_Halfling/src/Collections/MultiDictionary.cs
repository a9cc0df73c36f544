using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Halfling.Collections
{
    /// <summary>
    /// A dictionary holding several values per key, each key's values in the order they were added.
    /// </summary>
    /// <remarks>
    /// <para>A key counts as present only while it has values: once its last value goes (through
    /// <see cref="Remove(TKey, TValue)"/> or through the collection the indexer returns),
    /// <see cref="ContainsKey"/> is false. The indexer gives an empty, read-only collection for a key
    /// that was never added.</para>
    /// <para>Without duplicates, adding a value the key already holds changes nothing. With
    /// reference equality, values are matched by identity rather than by Equals.</para>
    /// </remarks>
    public class MultiDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, ICollection<TValue>>> where TKey : notnull
    {
        private static readonly ICollection<TValue> s_empty = new ReadOnlyCollection<TValue>(Array.Empty<TValue>());

        private readonly Dictionary<TKey, ValueCollection> _dict = new Dictionary<TKey, ValueCollection>();
        private readonly bool _allowDuplicates;
        private readonly IEqualityComparer<TValue> _valueComparer;

        public MultiDictionary(bool allowDuplicates = false, bool referenceEqualityComparer = false)
        {
            _allowDuplicates = allowDuplicates;
            _valueComparer = referenceEqualityComparer
                ? (IEqualityComparer<TValue>)(object)ReferenceEqualityComparer.Instance
                : EqualityComparer<TValue>.Default;
        }

        /// <summary>
        /// The number of keys that have values.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;
                foreach (var values in _dict.Values)
                {
                    if (values.Count > 0)
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// The key's values, in adding order. Changing the collection changes the dictionary.
        /// </summary>
        public ICollection<TValue> this[TKey key]
        {
            get { return _dict.TryGetValue(key, out var values) ? values : s_empty; }
        }

        /// <summary>
        /// Adds the value under the key. Returns false if duplicates are not allowed and the key
        /// already holds the value.
        /// </summary>
        public bool Add(TKey key, TValue value)
        {
            if (!_dict.TryGetValue(key, out var values))
                _dict[key] = values = new ValueCollection(this);

            if (!_allowDuplicates && values.Contains(value))
                return false;

            values.Add(value);
            return true;
        }

        public bool ContainsKey(TKey key)
        {
            return _dict.TryGetValue(key, out var values) && values.Count > 0;
        }

        public bool Contains(TKey key, TValue value)
        {
            return _dict.TryGetValue(key, out var values) && values.Contains(value);
        }

        /// <summary>
        /// Removes the key with all its values.
        /// </summary>
        public bool Remove(TKey key)
        {
            return _dict.Remove(key, out var values) && values.Count > 0;
        }

        /// <summary>
        /// Removes one occurrence of the value from the key; the key goes with its last value.
        /// </summary>
        public bool Remove(TKey key, TValue value)
        {
            if (!_dict.TryGetValue(key, out var values) || !values.Remove(value))
                return false;

            if (values.Count == 0)
                _dict.Remove(key);
            return true;
        }

        public void Clear()
        {
            _dict.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, ICollection<TValue>>> GetEnumerator()
        {
            foreach (var pair in _dict)
            {
                if (pair.Value.Count > 0)
                    yield return new KeyValuePair<TKey, ICollection<TValue>>(pair.Key, pair.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// One key's values, matched with the dictionary's value comparer.
        /// </summary>
        private sealed class ValueCollection : ICollection<TValue>
        {
            private readonly List<TValue> _values = new List<TValue>();
            private readonly MultiDictionary<TKey, TValue> _owner;

            public ValueCollection(MultiDictionary<TKey, TValue> owner)
            {
                _owner = owner;
            }

            public int Count => _values.Count;

            public bool IsReadOnly => false;

            public void Add(TValue item)
            {
                if (!_owner._allowDuplicates && Contains(item))
                    return;

                _values.Add(item);
            }

            public void Clear() => _values.Clear();

            public bool Contains(TValue item) => IndexOf(item) >= 0;

            public void CopyTo(TValue[] array, int arrayIndex) => _values.CopyTo(array, arrayIndex);

            public bool Remove(TValue item)
            {
                int index = IndexOf(item);
                if (index < 0)
                    return false;

                _values.RemoveAt(index);
                return true;
            }

            public IEnumerator<TValue> GetEnumerator() => _values.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            private int IndexOf(TValue item)
            {
                for (int i = 0; i < _values.Count; i++)
                {
                    if (_owner._valueComparer.Equals(_values[i], item))
                        return i;
                }
                return -1;
            }
        }
    }
}
