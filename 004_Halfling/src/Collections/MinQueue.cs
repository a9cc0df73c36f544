using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Collections
{
	/// <summary>
	/// Represents a min-queue as a binary heap. This is a ListBasedQueue, so it is
	/// similar to List&lt;T&gt;.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public partial class MinQueue<T> : IEnumerable<T>, IEnumerable
	{
		#region Properties

		/// <summary>
		/// Gets the number of elements contained in this
		/// ListBasedQueue.
		/// </summary>
		public int Count { get { return _list.Count; } }

		/// <summary>
		/// Gets the number of elements that the underlying List can contain. 
		/// This number is always greater than or equal to Count. If the count approaches
		/// the capacity value, the underlying List will be resized.
		/// </summary>
		public int Capacity { get { return _list.Capacity; } }

		/// <summary>
		/// Gets or sets the IComparer&lt;T&gt; that is used to order the elements in
		/// this ListBasedQueue. <para />
		/// When set, the specified IComparer&lt;T&gt; must not be null.
		/// </summary>
		public IComparer<T> Comparer
		{
			get { return p_comparer; }
			// Only stores the comparer; stored items are not reordered, so the heap stays valid
			// only if the new comparer orders them the same way.
			set { p_comparer = value ?? throw new ArgumentNullException(nameof(value)); }
		}
		#endregion
		

		
        #region Constructors
        /// <summary>
        /// Constructs a new empty ListBasedQueue</para>
        /// </summary>
        public MinQueue()
        {
            this.Comparer = Comparer<T>.Default;
            _list = new List<T>();
        }

        /// <summary>
        /// Constructs a new empty, but with the specified capacity, ListBasedQueue)
        /// </para>
        /// <param name="capacity">value specifying the initial capacity of the ListBasedQueue</param>
        /// </summary>
        public MinQueue(int capacity)
        {
            this.Comparer = Comparer<T>.Default;
            _list = new List<T>(capacity);
        }

        /// <summary>
        /// Constructs a new ListBasedQueue containing all the elements in the specified
        /// IEnumerable&lt;T&gt;.
        /// <param name="collection">The IEnumerable&lt;T&gt; to be contained in the constructed
        /// ListBasedQueue</param>
        /// </summary>
        public MinQueue(IEnumerable<T> collection)
        {
            this.Comparer = Comparer<T>.Default;
            _list = new List<T>();
            // Items are added one at a time, each sifted up.
            EnqueueRange(collection);
        }

        /// <summary>
        /// Constructs a new empty ListBasedQueue&lt;T&gt; with a custom comparer.
        /// </para>
        /// <param name="comparer">IComparer&lt;T&gt; used to compare keys in the ListBasedQueue.
        /// </param>
        /// </summary>
        public MinQueue(IComparer<T> comparer)
        {
            // Checked here so the exception names comparer rather than the setter's value.
            if (comparer == null)
            {
                throw new ArgumentNullException(nameof(comparer));
            }
            this.Comparer = comparer;
            _list = new List<T>();
        }

        /// <summary>
        /// Constructs a new empty, but with the specified capacity, ListBasedQueue)
        /// </para>
        /// <param name="capacity">value specifying the initial capacity of the ListBasedQueue</param>
        /// <param name="comparer">IComparer&lt;T&gt; used to compare keys in the ListBasedQueue.
        /// </param>
        /// </summary>
        public MinQueue(int capacity, IComparer<T> comparer)
        {
            if (comparer == null)
            {
                throw new ArgumentNullException(nameof(comparer));
            }
            this.Comparer = comparer;
            _list = new List<T>(capacity);
        }

        /// <summary>
        /// Constructs a new ListBasedQueue containing all the elements in the specified
        /// IEnumerable&lt;T&gt; using the specified comparer.
        /// <param name="collection">The IEnumerable&lt;T&gt; to be contained in the constructed
        /// ListBasedQueue</param>
        /// <param name="comparer">IComparer&lt;T&gt; used to compare keys in the ListBasedQueue.
        /// </param>
        /// </summary>
        public MinQueue(IEnumerable<T> collection, IComparer<T> comparer)
        {
            if (comparer == null)
            {
                throw new ArgumentNullException(nameof(comparer));
            }
            this.Comparer = comparer;
            _list = new List<T>();
            EnqueueRange(collection);
        }

		
		#endregion

		

		#region Methods
		/// <summary>
		/// Enqueues the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		public void Enqueue(T item)
		{
			_list.Add(item);
			int i = _list.Count - 1;
			while (i > 0)
			{
				// Parent of i is (i - 1) / 2; for i = 5 that is 2.
				int j = (i - 1) / 2;
				T parent = _list[j];
				// Strict comparison stops on ties, so equal items are not swapped.
				if (Comparer.Compare(item, parent) < 0)
				{
					_list[i] = parent;
					_list[j] = item;
				}
				else
				{
					break;
				}
				i = j;
			}
		}
		
		public void EnqueueRange(IEnumerable<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException(nameof(collection));
			}
			foreach (T item in collection)
			{
				Enqueue(item);
			}
		}

		/// <summary>
		/// Returns the next element and removes it.
		/// </summary>
		/// <returns></returns>
		public T Dequeue()
		{
			if (Count == 0)
			{
				throw new InvalidOperationException("The specified MinQueue is empty.");
			}
			// Read the root before RemoveAtIndex overwrites slot 0.
			T result = _list[0];
			RemoveAtIndex(0);
			return result;
		}

		/// <summary>
		/// Returns the next element without removing it.
		/// </summary>
		/// <returns></returns>
		public T Peek()
		{
			if (Count == 0)
			{
				throw new InvalidOperationException("The specified MinQueue is empty.");
			}
			return _list[0];
		}
		
		private void RemoveAtIndex(int i)
		{
			T val;
			// Move the last item into the gap, then sift it down; val always holds the item being
			// sifted.
			_list[i] = val = _list[_list.Count - 1];
			_list.RemoveAt(_list.Count - 1);
			while (true)
			{
				var pi = i;
				// Children of i are 2i+1 and 2i+2; for i = 3 they are 7 and 8.
				int left = 2 * (i + 1) - 1;
				int right = 2 * (i + 1);
				if (right < _list.Count)
				{
					// Compare against left first, then against whichever is smaller so far, so i
					// ends at the smallest of the three; equal values never swap.
					if (Comparer.Compare(val, _list[left]) > 0)
					{
						val = _list[i = left];
					}
					if (Comparer.Compare(val, _list[right]) > 0)
					{
						val = _list[i = right];
					}
				}
				else if (left < _list.Count && Comparer.Compare(val, _list[left]) > 0)
				{
					val = _list[i = left];
				}
				// Neither child is smaller, so the heap order holds from here down.
				if (i == pi)
				{
					break;
				}
				// Swap the smaller child up and restore val to the sifted item for the next round.
				T temp = val;
				_list[i] = val = _list[pi];
				_list[pi] = temp;
			}
		}

		/// <summary>
		/// Removes the specified item.
		/// </summary>
		/// <param name="item">The item to remove.</param>
		/// <returns>true if the item has been removed.</returns>
		public bool Remove(T item)
		{
			// IndexOf matches with default equality, not with Comparer.
			var i = _list.IndexOf(item);
			if (i >= 0)
			{
				RemoveAtIndex(i);
				return true;
			}
			return false;
		}

		public bool RemoveWhere(Predicate<T> match)
		{
			if (match == null)
			{
				throw new ArgumentNullException(nameof(match));
			}
			for (int i = 0; i < _list.Count; ++i)
			{
				if (match(_list[i]))
				{
					RemoveAtIndex(i);
					// Stop after the first match in storage order, since the removal reorders the
					// list; this is not necessarily the smallest matching item.
					return true;
				}
			}
			return false;
		}
		
		public int RemoveAll(Predicate<T> match)
		{
			if (match == null)
			{
				throw new ArgumentNullException(nameof(match));
			}
			int i = 0, r = 0;
			// Do not advance after a removal: RemoveAtIndex refills slot i from the end and only
			// moves items at indices above i, so the new item at i is still unchecked and every
			// index below i stays checked.
			while (i < _list.Count)
			{
				if (match(_list[i]))
				{
					RemoveAtIndex(i);
					++r;
				}
				else
				{
					++i;
				}
			}
			return r;
		}
		
		#endregion

		#region ICollection

		/// <summary>
		/// Remove all items.
		/// </summary>
		public void Clear()
		{
			_list.Clear();
		}

		#endregion
		

		#region IEnumerable

		/// <summary>
		/// Returns the struct enumerator to avoid allocation; items come in storage order, not
		/// sorted order.
		/// </summary>
		public List<T>.Enumerator GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		/// <summary>
		/// Enumerable method.
		/// </summary>
		/// <returns>The enumerator.</returns>
		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			// Boxes the struct enumerator.
			return (IEnumerator<T>)GetEnumerator();
		}

		/// <summary>
		/// Enumerable method.
		/// </summary>
		/// <returns>The enumerator.</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return (IEnumerator)GetEnumerator();
		}

		#endregion

		#region List implementation

		public bool Contains(T item)
		{
			return _list.Contains(item);
		}

		public bool Exists(Predicate<T> match)
		{
			return _list.Exists(match);
		}

		/// <summary>
		/// Searches in storage order, so the first match is not necessarily the smallest.
		/// </summary>
		public T Find(Predicate<T> match)
		{
			return _list.Find(match);
		}

		public List<T> FindAll(Predicate<T> match)
		{
			return _list.FindAll(match);
		}
		
		public void ForEach(Action<T> action)
		{
			_list.ForEach(action);
		}

		public bool TrueForAll(Predicate<T> match)
		{
			return _list.TrueForAll(match);
		}

		public void CopyTo(T[] array)
		{
			_list.CopyTo(array);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			_list.CopyTo(array, arrayIndex);
		}

		public T[] ToArray()
		{
			return _list.ToArray();
		}

		public void TrimExcess()
		{
			_list.TrimExcess();
		}
		#endregion

		#region Object override

		public override string ToString()
		{
			return Algorithms.ToString(this);
		}
		#endregion

	}
}
