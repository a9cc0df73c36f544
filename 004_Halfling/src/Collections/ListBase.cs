using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Collections
{
    /// <summary>
    /// A base for custom lists: a subclass supplies indexing, <see cref="Insert"/>,
    /// <see cref="RemoveAt"/>, <see cref="Clear"/> and enumeration, and the rest of
    /// <see cref="IList{T}"/> (Add, Remove, IndexOf, Contains, CopyTo) is built on them, so every
    /// change goes through the subclass's Insert and RemoveAt.
    /// </summary>
    public abstract class ListBase<T> : IList<T>, IReadOnlyList<T>
    {
        public abstract T this[int index] { get; set; }

        public abstract int Count { get; }

        public virtual bool IsReadOnly => false;

        public abstract void Insert(int index, T item);

        public abstract void RemoveAt(int index);

        public abstract void Clear();

        public abstract IEnumerator<T> GetEnumerator();

        /// <summary>
        /// Inserts at the end.
        /// </summary>
        public virtual void Add(T item)
        {
            Insert(Count, item);
        }

        public virtual int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < Count; i++)
            {
                if (comparer.Equals(this[i], item))
                    return i;
            }
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        /// <summary>
        /// Removes the first occurrence of the item.
        /// </summary>
        public virtual bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;

            RemoveAt(index);
            return true;
        }

        public virtual void CopyTo(T[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));
            if (arrayIndex < 0 || arrayIndex + Count > array.Length)
                throw new ArgumentOutOfRangeException(nameof(arrayIndex));

            for (int i = 0; i < Count; i++)
                array[arrayIndex + i] = this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
