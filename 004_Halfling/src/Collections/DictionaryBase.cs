using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Halfling.Collections
{
    /// <summary>
    /// A base for custom dictionaries: a subclass supplies the indexer, <see cref="Remove(TKey)"/>,
    /// <see cref="Clear"/>, <see cref="TryGetValue"/>, <see cref="Count"/> and enumeration, and the
    /// rest of <see cref="IDictionary{TKey, TValue}"/> is built on them, so every change goes
    /// through the subclass's indexer and Remove.
    /// </summary>
    public abstract class DictionaryBase<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        public abstract TValue this[TKey key] { get; set; }

        public abstract int Count { get; }

        public virtual bool IsReadOnly => false;

        public abstract bool Remove(TKey key);

        public abstract void Clear();

        public abstract bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value);

        public abstract IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator();

        public ICollection<TKey> Keys => this.Select(pair => pair.Key).ToList();

        public ICollection<TValue> Values => this.Select(pair => pair.Value).ToList();

        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;

        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;

        /// <summary>
        /// Adds a new key; throws <see cref="ArgumentException"/> if the key is present.
        /// </summary>
        public virtual void Add(TKey key, TValue value)
        {
            if (ContainsKey(key))
                throw new ArgumentException($"An item with the key {key} is already present.", nameof(key));

            this[key] = value;
        }

        public virtual bool ContainsKey(TKey key) => TryGetValue(key, out _);

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) =>
            TryGetValue(item.Key, out var value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) =>
            ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(item) && Remove(item.Key);

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));
            if (arrayIndex < 0 || arrayIndex + Count > array.Length)
                throw new ArgumentOutOfRangeException(nameof(arrayIndex));

            foreach (var pair in this)
                array[arrayIndex++] = pair;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
