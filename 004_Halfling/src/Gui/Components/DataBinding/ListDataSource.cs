/*
 * Wraps a List<T> and reports every change as an index range: each insert, removal or replacement
 * raises its -ing event before the list changes and its -ed event after, so a binder such as
 * DataBinder can track items by index. Add funnels into Insert and AddRange into InsertRange,
 * while RemoveAt, Remove, RemoveAll and Clear all funnel into RemoveRange. A removed range raises
 * one pair of events. Removed items are disposed after DataRangeRemoved and replaced ones before
 * DataRangeUpdated, only when autoDispose is set and the item is IDisposable.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Gui.Components.DataBinding
{
    /// <summary>
    /// A list that is a data source: each change raises the matching -ing event before it is made
    /// and the -ed event after. With autoDispose, items that are IDisposable are disposed when they
    /// are removed or replaced.
    /// </summary>
    public class ListDataSource<T> : IDataSource<T>, IList<T>, IReadOnlyList<T>
    {
        /// <summary>
        /// The backing store; every change goes through the methods below so the events stay in
        /// step with it.
        /// </summary>
        private readonly List<T> _items = new List<T>();
        private readonly bool _autoDispose;

        public event EventHandler<DataRangeEventArgs> DataRangeAdding;
        public event EventHandler<DataRangeEventArgs> DataRangeAdded;
        public event EventHandler<DataRangeEventArgs> DataRangeUpdating;
        public event EventHandler<DataRangeEventArgs> DataRangeUpdated;
        public event EventHandler<DataRangeEventArgs> DataRangeRemoving;
        public event EventHandler<DataRangeEventArgs> DataRangeRemoved;

        public ListDataSource(bool autoDispose)
        {
            _autoDispose = autoDispose;
        }

        public ListDataSource() : this(false)
        {
        }

        /// <summary>
        /// A list that starts with <paramref name="items"/>.
        /// </summary>
        public ListDataSource(IEnumerable<T> items, bool autoDispose = false) : this(autoDispose)
        {
            // Initial items are copied in without raising any event.
            _items.AddRange(items);
        }

        public int Count => _items.Count;

        bool ICollection<T>.IsReadOnly => false;

        /// <summary>
        /// Gets or sets an item. Setting raises DataRangeUpdating and DataRangeUpdated for it.
        /// </summary>
        public T this[int index]
        {
            get => _items[index];
            set
            {
                // The uint cast folds the negative check into one comparison, since -1 becomes a
                // huge value, so index must be in 0..Count-1.
                if ((uint)index >= (uint)_items.Count) throw new ArgumentOutOfRangeException(nameof(index));
                var args = new DataRangeEventArgs(index, 1);
                // Handlers still see the old item in place during Updating.
                DataRangeUpdating?.Invoke(this, args);
                T old = _items[index];
                _items[index] = value;
                // Writing back the same reference keeps it alive; any other old item goes to
                // DisposeItem.
                if (!ReferenceEquals(old, value))
                {
                    DisposeItem(old);
                }
                DataRangeUpdated?.Invoke(this, args);
            }
        }

        public void Add(T item)
        {
            Insert(_items.Count, item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            InsertRange(_items.Count, items);
        }

        public void Insert(int index, T item)
        {
            // Unlike the setter, index may equal Count, which appends; Add relies on this.
            if ((uint)index > (uint)_items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            var args = new DataRangeEventArgs(index, 1);
            DataRangeAdding?.Invoke(this, args);
            _items.Insert(index, item);
            DataRangeAdded?.Invoke(this, args);
        }

        private void InsertRange(int index, IEnumerable<T> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if ((uint)index > (uint)_items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            // Copying enumerates items once and fixes the count reported in the event; an empty
            // sequence returns without raising anything.
            var list = new List<T>(items);
            if (list.Count == 0)
            {
                return;
            }
            var args = new DataRangeEventArgs(index, list.Count);
            DataRangeAdding?.Invoke(this, args);
            _items.InsertRange(index, list);
            DataRangeAdded?.Invoke(this, args);
        }

        /// <summary>
        /// Removes only the first item equal to item under default equality.
        /// </summary>
        public bool Remove(T item)
        {
            int index = _items.IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            RemoveRange(index, 1);
        }

        public void RemoveRange(int index, int count)
        {
            // Valid when index >= 0 and index + count <= Count; with 5 items, (3, 2) passes and
            // (4, 2) throws.
            if (index < 0 || count < 0 || index + count > _items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            if (count == 0)
            {
                return;
            }
            var args = new DataRangeEventArgs(index, count);
            // Raised while the items still sit at their indices, which DataBinder needs because it
            // removes its widgets by index during this event.
            DataRangeRemoving?.Invoke(this, args);
            // The removed items are copied out first so they can be disposed once handlers have
            // seen the list without them.
            var removed = _items.GetRange(index, count);
            _items.RemoveRange(index, count);
            DataRangeRemoved?.Invoke(this, args);
            foreach (var item in removed)
            {
                DisposeItem(item);
            }
        }

        /// <summary>
        /// Removes every item that matches, one run of neighbouring items at a time, from the back;
        /// returns how many were removed.
        /// </summary>
        public int RemoveAll(Predicate<T> match)
        {
            if (match == null) throw new ArgumentNullException(nameof(match));
            int removed = 0;
            // Scanning from the back keeps unvisited indices valid after each RemoveRange. E.g.
            // [a, b, c, d] with b and c matching: d is skipped, the run c..b is found,
            // RemoveRange(1, 2) raises one event pair, then a is checked.
            int i = _items.Count - 1;
            while (i >= 0)
            {
                if (!match(_items[i]))
                {
                    i--;
                    continue;
                }
                int end = i;
                // Extends the run downward over neighbouring matches so each run costs one event
                // pair; the item just below a run is tested here and again at the top of the loop.
                while (i > 0 && match(_items[i - 1]))
                {
                    i--;
                }
                RemoveRange(i, end - i + 1);
                removed += end - i + 1;
                // Steps below the start of the removed run, onto the item that ended it.
                i--;
            }
            return removed;
        }

        public void Clear()
        {
            // On an empty list this reaches RemoveRange with count 0, so no events are raised.
            RemoveRange(0, _items.Count);
        }

        /// <summary>
        /// Raises DataRangeUpdating and DataRangeUpdated for items whose contents changed in place.
        /// </summary>
        public void TriggerUpdate(int index, int count = 1)
        {
            // Unlike RemoveRange, count 0 is not skipped: an empty range still raises both events.
            if (index < 0 || count < 0 || index + count > _items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            var args = new DataRangeEventArgs(index, count);
            DataRangeUpdating?.Invoke(this, args);
            DataRangeUpdated?.Invoke(this, args);
        }

        /// <summary>
        /// Removes every handler of the data events, so nothing bound before follows the list any
        /// more.
        /// </summary>
        public void ClearSubscribers()
        {
            // Assigning null drops all handlers of each event at once; the items are unaffected.
            DataRangeAdding = null;
            DataRangeAdded = null;
            DataRangeUpdating = null;
            DataRangeUpdated = null;
            DataRangeRemoving = null;
            DataRangeRemoved = null;
        }

        public int IndexOf(T item) => _items.IndexOf(item);

        public int FindIndex(Predicate<T> match) => _items.FindIndex(match);

        public int FindIndex(int startIndex, Predicate<T> match) => _items.FindIndex(startIndex, match);

        public bool Contains(T item) => _items.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        /// <summary>
        /// The public struct enumerator lets foreach over a ListDataSource avoid boxing; the
        /// interface versions below return it boxed.
        /// </summary>
        public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        private void DisposeItem(T item)
        {
            // Items that are not IDisposable, and all items when autoDispose is false, are left
            // alone.
            if (_autoDispose && item is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}
