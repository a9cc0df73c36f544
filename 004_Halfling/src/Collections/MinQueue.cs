using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Halfling.Collections
{
    /// <summary>
    /// Binary min-heap stored in _list. Each parent at index p is never greater, under Comparer,
    /// than its children at 2p+1 and 2p+2, so index 0 holds a smallest item.
    /// </summary>
    public class MinQueue<T> : IEnumerable<T>
    {
        #region Fields and Properties
        private readonly List<T> _list;
        public int Count => _list.Count;

        public int Capacity => _list.Capacity;

        private IComparer<T> p_comparer;
        public IComparer<T> Comparer
        {
            get => p_comparer;
            // MemberNotNull lets constructors that assign through this setter satisfy nullable
            // analysis for p_comparer.
            [MemberNotNull(nameof(p_comparer))]
            set => p_comparer = value ?? throw new ArgumentNullException(nameof(value));
        }
        #endregion

        #region Contructros 
        public MinQueue()
        {
            Comparer = System.Collections.Generic.Comparer<T>.Default;
            _list = new List<T>();
        }

        public MinQueue(int capacity)
        {
            Comparer = System.Collections.Generic.Comparer<T>.Default;
            _list = new List<T>(capacity);
        }

        public MinQueue(IEnumerable<T> collection)
        {
            Comparer = System.Collections.Generic.Comparer<T>.Default;
            _list = new List<T>();
            // Items are inserted one at a time, each insertion costing O(log n).
            EnqueueRange(collection);
        }

        public MinQueue(IComparer<T> comparer)
        {
            // Checked here as well so the exception names the constructor parameter; the setter
            // alone would report "value".
            if (comparer == null) throw new ArgumentNullException(nameof(comparer));
            Comparer = comparer;
            _list = new List<T>();
        }

        public MinQueue(int capacity, IComparer<T> comparer)
        {
            if (comparer == null) throw new ArgumentNullException(nameof(comparer));
            Comparer = comparer;
            _list = new List<T>(capacity);
        }

        public MinQueue(IEnumerable<T> collection, IComparer<T> comparer)
        {
            if (comparer == null) throw new ArgumentNullException(nameof(comparer));
            Comparer = comparer;
            _list = new List<T>();
            EnqueueRange(collection);
        }

        #endregion

        #region Public Members
        /// <summary>
        /// Adds an object to the end of the <see cref="MinQueue{T}"/>.Complexity O(log(n))
        /// </summary>
        /// <param name="item">The object to add to the <see cref="MinQueue{T}"/>.The value can be an null reference(Nothing in Visual Basic) for reference types</param>
        public void Enqueue(T item)
        {
            _list.Add(item);
            int current = _list.Count - 1;
            while (current > 0)
            {
                // Parent index: for current 5 the parent is (5-1)/2 = 2, and for current 6 it is
                // also 2.
                int next = (current - 1) / 2;
                var nextItem = _list[next];
                // The comparison is strict, so an item equal to its parent stays below it. Equal
                // items are therefore not dequeued in insertion order.
                if (Comparer.Compare(item, nextItem) < 0)
                {
                    _list[current] = nextItem;
                    _list[next] = item;
                    current = next;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Adds the elements of the specified collection to the <see cref="MinQueue{T}"/>.
        /// </summary>
        /// <param name="collection">The collection whose elements to add to the <see cref="MinQueue{T}"/>.
        /// The collection itself cannot be null, but it can contain elements that
        /// are null, if type T is a reference type.</param>
        /// <exception cref="ArgumentNullException"><paramref name="collection"/> is null.</exception>
        public void EnqueueRange(IEnumerable<T> collection)
        {
            if (collection == null) throw new System.ArgumentNullException(nameof(collection));
            foreach (var item in collection)
                Enqueue(item);
        }

        /// <summary>
        /// Removes and returns the min object at the beginning of the <see cref="MinQueue{T}"/>
        /// </summary>
        /// <returns>The min object that is removed from the beginning of the <see cref="MinQueue{T}"/>.</returns>
        /// <exception cref="InvalidOperationException">The <see cref="MinQueue{T}"/> is empty.</exception>
        public T Dequeue()
        {
            if (Count == 0) throw new InvalidOperationException("The specified MinQueue is empty.");
            var result = _list[0];
            // RemoveAtIndex restores the heap so the next smallest item reaches index 0, in O(log
            // n).
            RemoveAtIndex(0);
            return result;
        }

        /// <summary>
        /// Tries to remove and return the min object at the beginning of the <see cref="MinQueue{T}"/>
        /// </summary>
        /// <returns>True if a object was removed  from the beginning of the <see cref="MinQueue{T}"/>. False if the queue is empty</returns>
        public bool TryDequeue([MaybeNullWhen(false)] out T item)
        {
            if (Count > 0)
            {
                item = _list[0];
                RemoveAtIndex(0);
                return true;
            }
            item = default;
            return false;
        }

        /// <summary>
        /// Returns the min object at the beginning of the <see cref="MinQueue{T}"/>
        /// Does not modify the state of the <see cref="MinQueue{T}"/>.Complexity O(1)
        /// </summary>
        /// <returns>The min object that is at the beginning of the <see cref="MinQueue{T}"/></returns>
        /// <exception cref="InvalidOperationException">The <see cref="MinQueue{T}"/> is empty.</exception>
        public T Peek()
        {
            if (Count == 0) throw new InvalidOperationException("The specified MinQueue is empty.");
            return _list[0];
        }

        /// <summary>
        /// Returns the min object at the beginning of the <see cref="MinQueue{T}"/> without removing it
        /// </summary>
        /// <returns>True if a object are returned from the begining of the <see cref="MinQueue{T}"/>. False if the queue is empty</returns>
        /// <param name="item">out Parameter to return the item</param>
        public bool TryPeek([MaybeNullWhen(false)] out T item)
        {
            if (Count > 0)
            {
                item = _list[0];
                return true;
            }
            item = default;
            return false;
        }

        /// <summary>
        /// Removes the first ocurrence of the specified object from the <see cref="MinQueue{T}"/>
        /// </summary>
        /// <param name="item">Object to remove.</param>
        /// <returns>True if the object were removed of the <see cref="MinQueue{T}"/> </returns>
        public bool Remove(T item)
        {
            // Matching uses List's default equality, not Comparer. The first occurrence is found
            // in heap layout order, which need not be the smallest match.
            var index = _list.IndexOf(item);
            if (index >= 0)
            {
                RemoveAtIndex(index);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the first ocurrence of the object tha agree with match.
        /// </summary>
        /// <param name="match">Predicate to remove the item</param>
        /// <returns>True if item is successfully removed; otherwise, false.Complexity O(Count) </returns>
        public bool RemoveWhere(Predicate<T> match)
        {
            if (match == null) throw new ArgumentNullException(nameof(match));
            for (int i = 0; i < _list.Count; i++)
                if (match(_list[i]))
                {
                    RemoveAtIndex(i);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Removes all object in a <see cref="MinQueue{T}"/>
        /// </summary>
        /// <param name="match">Predicate to remove the item</param>
        /// <returns>Return the number removed object in a <see cref="MinQueue{T}"/>.Complexity O(n) </returns>
        public int RemoveAll(Predicate<T> match)
        {
            if (match == null) throw new ArgumentNullException(nameof(match));
            int i = 0;
            var occ = 0;

            // After a removal, slot i holds an item moved in by RemoveAtIndex, so i is not
            // advanced and that item is tested too. If the moved item sifts up to an earlier
            // slot, the scan restarts from the beginning so that item is tested as well.
            while (i < _list.Count)
                if (match(_list[i]))
                {
                    bool movesUp = i > 0 && i < _list.Count - 1 && Comparer.Compare(_list[_list.Count - 1], _list[(i - 1) / 2]) < 0;
                    RemoveAtIndex(i);
                    occ++;
                    if (movesUp) i = 0;
                }
                else
                    i++;
            return occ;
        }

        /// <summary>
        /// Removes all object from the <see cref="MinQueue{T}"/>
        /// </summary>
        public void Clear() => _list.Clear();

        /// <summary>
        /// Returns an enumerator that iterates through the <see cref="MinQueue{T}"/>.
        /// Do not rely on the order of the elements, because it does not follow the <see cref="System.Collections.Generic.IComparer{T}"/> of the instance.
        /// </summary>
        /// <returns>An <see cref="List{T}.Enumerator"/> for the <see cref="MinQueue{T}"/>.</returns>
        public List<T>.Enumerator GetEnumerator() => _list.GetEnumerator();


        #endregion

        #region Interface Implementation
        // ┌─────────────────────────────────────────────────┐
        // │                                                 │
        // │          Implementation of Interfaces           │
        // │                                                 │
        // └─────────────────────────────────────────────────┘

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Enumeration walks the backing list in heap layout order, not sorted order. Changing the
        /// queue during enumeration makes List's enumerator throw InvalidOperationException.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();


        #endregion

        #region List Implementations

        public bool Contains(T item) => _list.Contains(item);
        public bool Exists(Predicate<T> match) => _list.Exists(match);
        /// <summary>
        /// Returns default(T) when nothing matches, as List.Find does.
        /// </summary>
        public T? Find(Predicate<T> match) => _list.Find(match);
        public List<T> FindAll(Predicate<T> match) => _list.FindAll(match);
        public void ForEach(Action<T> action) => _list.ForEach(action);
        public bool TrueForAll(Predicate<T> match) => _list.TrueForAll(match);
        public void CopyTo(T[] array) => _list.CopyTo(array);
        public void CopyTo(T[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);
        public T[] ToArray() => _list.ToArray();
        public void TrimExcess() => _list.TrimExcess();



        #endregion

        #region Object Implementations

        public override string ToString()
        {
            return Algorithms.ToString(this);
        }

        #endregion

        private void RemoveAtIndex(int i)
        {
            T item;
            // The last item fills the removed slot and the list shrinks by one. If i was the last
            // index, that slot is simply dropped and the loop exits on its first pass.
            _list[i] = item = _list[_list.Count - 1];
            _list.RemoveAt(_list.Count - 1);

            // The moved item may be smaller than its new parent; if so it sifts up instead.
            while (i > 0 && i < _list.Count && Comparer.Compare(item, _list[(i - 1) / 2]) < 0)
            {
                _list[i] = _list[(i - 1) / 2];
                _list[i = (i - 1) / 2] = item;
            }

            while (true)
            {
                var prev = i;
                // Children of i are 2i+1 and 2i+2; for i = 2 they are 5 and 6.
                var leftIndex = 2 * (i + 1) - 1;
                var rightIndex = 2 * (i + 1);

                // After both comparisons, item holds the smallest of the three. Example: item 9
                // with children 3 and 5 first switches to 3 at leftIndex; 3 is not greater than 5,
                // so i stays at leftIndex.
                if (rightIndex < _list.Count)
                {
                    // Both children, move towards the smaller one
                    if (Comparer.Compare(item, _list[leftIndex]) > 0)
                        item = _list[i = leftIndex];

                    if (Comparer.Compare(item, _list[rightIndex]) > 0)
                        item = _list[i = rightIndex];
                }
                else if (leftIndex < _list.Count && Comparer.Compare(item, _list[leftIndex]) > 0)
                {
                    // Only left child, compare the left
                    item = _list[i = leftIndex];
                }

                // No child is smaller, so the moved item has settled.
                if (prev == i)
                    break;

                // The smaller child moves up into prev. item is reset to the moved value so the
                // next round keeps sifting it down from i.
                var smaller = item;
                _list[i] = item = _list[prev];
                _list[prev] = smaller;
            }

        }
    }
}
