using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Halfling.Collections
{
	/// <summary>Represents a collection that holds object references without causing them to be kept alive.</summary>
	/// <typeparam name="T">The type of object held in the collection. This must be a reference type.</typeparam>
	public class WeakCollection<T> : ICollection<T>, IDisposable where T : class
	{
		/// <summary>Initializes a new instance of the <see cref="WeakCollection{T}"/> class.</summary>
		/// <param name="capacity">The initial capacity of the collection.</param>
		/// <param name="trackResurrection">If true, objects that have been garbage collected but are reachable by a finalizer
		/// stay in the collection, since they might still be accessible if they are resurrected.
		/// </param>
		public WeakCollection(int capacity = 8, bool trackResurrection = false)
		{
			// A zero capacity would make the list full on every Add and force a purge each time.
			if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));

			_handles = new List<GCHandle>(capacity);
			_trackResurrection = trackResurrection;
		}

		/// <inheritdoc />
		~WeakCollection() => Dispose();

		/// <inheritdoc />
		public void Dispose()
		{
			if (!_disposed)
			{
				// The freed handles stay in the list. Every other member checks _disposed first,
				// so they are never freed twice or read.
				for (int i = 0; i < _handles.Count; i++) _handles[i].Free();

				_disposed = true;
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>Gets the number of references stored in the collection.</summary>
		/// <param name="purge">True to purge dead objects before counting; false to not purge dead objects. Setting it to
		/// false may make this call consume less time.
		/// </param>
		/// <remarks>
		/// <para>
		/// This method exists because the Count property may be inaccurate if the collection isn't purged, and purging may
		/// be slow for larger collections. This version allows you to choose.
		/// </para>
		/// </remarks>
		public int GetCount(bool purge)
		{
			if (_disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));
			if (purge) Purge();
			// Without a purge, this includes entries whose objects have already been collected.
			return _handles.Count;
		}

		/// <summary>Adds an item to the collection.</summary>
		public void Add(T obj)
		{
			if (obj == null) throw new ArgumentNullException(nameof(obj));
			if (_disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));

			// purge the list when it reaches its current capacity or when it has grown to more than twice the number of
			// references it held after the last purge
			if (_handles.Count == _handles.Capacity || _handles.Count + 1 > _countAfterLastPurge * 2) Purge();

			// create a weak or long weak reference to the object. we'll store the handle in a list so we can free it later
			GCHandleType handleType = _trackResurrection ? GCHandleType.WeakTrackResurrection : GCHandleType.Weak;
			GCHandle handle = GCHandle.Alloc(obj, handleType);
			_handles.Add(handle);
			_version++;
		}

		/// <summary>Removes an item from the collection.</summary>
		/// <returns>Returns true if the item was found and removed from the collection, or false otherwise.</returns>
		public bool Remove(T obj)
		{
			if (obj == null) throw new ArgumentNullException(nameof(obj));
			if (_disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));

			int index = IndexOf(obj);
			if (index >= 0)
			{
				_handles[index].Free();
				_handles.RemoveAt(index);
				// IndexOf has already adjusted this count for any dead entries it removed. This
				// accounts only for the removed live entry.
				_countAfterLastPurge--;
				_version++;
				return true;
			}
			else return false;
		}

		/// <inheritdoc />
		public void Clear()
		{
			if (_disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));

			for (int i = 0; i < _handles.Count; i++) _handles[i].Free();
			_handles.Clear();
			_countAfterLastPurge = 0;
			_version++;
		}

		/// <inheritdoc />
		public bool Contains(T obj)
		{
			if (obj == null) throw new ArgumentNullException(nameof(obj));
			if (_disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));
			return IndexOf(obj) != -1;
		}

		/// <inheritdoc />
		public Enumerator GetEnumerator()
		{
			if (_disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));
			return new Enumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

		/// <inheritdoc />
		/// <remarks>Returns the number of items copied.</remarks>
		public int CopyTo(T[] array, int arrayIndex)
		{
			if (array == null) throw new ArgumentNullException(nameof(array));
			if (arrayIndex < 0) throw new ArgumentOutOfRangeException(nameof(arrayIndex));
			if (_disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));

			bool changed = false; // track whether we needed to change the collection by removing dead items
			for (int i = 0; i < _handles.Count; )
			{
				GCHandle handle = _handles[i];
				object? obj = handle.Target;
				if (obj == null)
				{
					handle.Free();
					_handles.RemoveAt(i);
					changed = true;
				}
				else
				{
					if (arrayIndex >= array.Length)
					{
						// Dead handles already removed must still bump the version before
						// throwing. Items already copied stay in the array, and
						// _countAfterLastPurge is left as it was.
						if (changed) _version++;
						throw new ArgumentOutOfRangeException(nameof(arrayIndex));
					}
					array[arrayIndex++] = (T)obj;
					i++;
				}
			}

			_countAfterLastPurge = _handles.Count;
			if (changed) _version++;
			// All handles left here were live when visited, so this equals the number of items
			// copied.
			return _handles.Count;
		}

		void ICollection<T>.CopyTo(T[] array, int arrayIndex) => CopyTo(array, arrayIndex);

		/// <summary>Purges the collection of references to dead objects.</summary>
		public void Purge()
		{
			if (_disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));

			// remove the references to dead objects
			bool changed = false; // track whether we needed to change the collection by removing dead items
			for (int i = 0; i < _handles.Count; )
			{
				GCHandle handle = _handles[i];
				if (handle.Target == null)
				{
					handle.Free();
					_handles.RemoveAt(i);
					changed = true;
				}
				else
				{
					i++;
				}
			}

			_countAfterLastPurge = _handles.Count;
			if (changed) _version++;
		}

		/// <summary>Returns the index of the given item in the collection.</summary>
		/// <returns>Returns the index of the given item in the collection, or -1 if it was not found.</returns>
		/// <remarks>This method will also purge dead references in the list.</remarks>
		private int IndexOf(T obj)
		{
			// find the reference that matches the given item, removing dead references along the way
			bool changed = false; // track whether we needed to change the collection by removing dead items
			for (int i = 0; i < _handles.Count; )
			{
				GCHandle handle = _handles[i];
				object? target = handle.Target;
				// obj is never null here, so a dead target cannot match. Matching uses Equals, not
				// reference identity, so the first live entry equal to obj is returned.
				if (object.Equals(target, obj))
				{
					return i;
				}
				else if (target == null)
				{
					// a dead reference. remove it
					handle.Free();
					_handles.RemoveAt(i);
					_countAfterLastPurge--;
					changed = true;
				}
				else
				{
					i++;
				}
			}

			// if we've changed the collection, update its version
			if (changed) _version++;
			return -1;
		}

		/// <summary>
		/// Code that reads Count through ICollection&lt;T&gt;, such as LINQ's Count(), gets this
		/// exception instead of a number.
		/// </summary>
		int ICollection<T>.Count => throw new NotSupportedException("The exact number of living objects in a WeakCollection can never be ascertained. Call GetCount() to get an approximate count of objects.");

		bool ICollection<T>.IsReadOnly => false;

		/// <summary>Implements the enumerator for the <see cref="WeakCollection{T}"/>.</summary>
		public struct Enumerator : IEnumerator<T>, IDisposable
		{
			/// <summary>Initializes a new <see cref="Enumerator"/> for the given <see cref="WeakCollection{T}"/>.</summary>
			public Enumerator(WeakCollection<T> collection)
			{
				if (collection == null) throw new ArgumentNullException(nameof(collection));
				_collection = collection;
				_index      = 0;
				_version    = collection._version;
				_current    = default!;
			}

			/// <inheritdoc />
			public readonly T Current
			{
				get {
					// A null _current means MoveNext hasn't been called, or has returned false.
					// Live items are never null, so this marks "no element".
					if (_current == null) throw new InvalidOperationException("No current element.");
					return _current;
				}
			}

			object? IEnumerator.Current => Current;

			/// <inheritdoc />
			public void Dispose() {}

			/// <inheritdoc />
			public bool MoveNext()
			{
				if (_version != _collection._version) throw new InvalidOperationException("WeakCollection was modified while it was being enumerated. This can happen when calling almost any method on the WeakCollection due to purging.");

				// if the collection is disposed, throw an exception
				if (_collection._disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));

				// find the first alive item
				while (_index < _collection._handles.Count)
				{
					GCHandle handle = _collection._handles[_index];
					object? target  = handle.Target;
					if (target == null) // if it's dead...
					{
						// free and remove the dead reference, keeping the enumerator's version in step with the collection's
						handle.Free();
						_collection._handles.RemoveAt(_index);
						_collection._countAfterLastPurge--;
						// Both versions move together, so this enumerator's own removals don't
						// invalidate it. Any other enumerator over the collection will throw on
						// its next MoveNext.
						_collection._version++;
						_version++;
					}
					else // if it's not dead it's valid
					{
						_index++;
						_current = (T)target;
						return true;
					}
				}

				// if we're past the end of the list, there are no more items
				_current = default!;
				return false;
			}

			/// <inheritdoc />
			public void Reset()
			{
				if (_collection._disposed) throw new ObjectDisposedException(nameof(WeakCollection<T>));

				_index   = 0;
				// Resynchronizing lets the enumerator be reused after the collection changed.
				_version = _collection._version;
				_current = default!;
			}

			readonly WeakCollection<T> _collection;
			int                        _index;
			uint                       _version;
			T                          _current;
		}

		readonly List<GCHandle> _handles;
		readonly bool           _trackResurrection;
		int                     _countAfterLastPurge;
		uint                    _version;
		bool                    _disposed;
	}
}
