using System;
using System.Collections.Generic;

namespace Halfling.Graphics;

/// <summary>
/// A growing list over a <see cref="GraphicsArray{T}"/>: primitives are added and removed like a
/// <see cref="List{T}"/> and drawn in one call. The array is made at the first add and grows by
/// doubling, so its <see cref="GraphicsArray{T}.Size"/> may be larger than <see cref="Count"/>.
/// </summary>
public class GraphicsList<T> : IDisposable where T : unmanaged
{
	private readonly GraphicsManager _gfx;
	private readonly PerformanceMode _perfMode;
	private readonly int _initialCapacity;
	private GraphicsArray<T>? _array;
	private int _count;

	/// <summary>
	/// The array holding the elements, or null before the first add.
	/// </summary>
	public GraphicsArray<T>? InternalArray => _array;
	public int Count => _count;

	public T this[int index]
	{
		get
		{
			if((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
			return _array![index];
		}
		set
		{
			if((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
			_array![index] = value;
		}
	}

	public GraphicsList(GraphicsManager gfx, PerformanceMode perfMode = PerformanceMode.Dynamic)
		: this(gfx, 16, perfMode)
	{}

	public GraphicsList(GraphicsManager gfx, int capacity, PerformanceMode perfMode = PerformanceMode.Dynamic)
	{
		_gfx = gfx ?? throw new ArgumentNullException(nameof(gfx));
		if(capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
		_perfMode = perfMode;
		_initialCapacity = capacity;
		_array = null;
		_count = 0;
	}

	public void Add(in T item)
	{
		RefAdd() = item;
	}

	/// <summary>
	/// Adds a default element, to fill later by index.
	/// </summary>
	public void Add()
	{
		RefAdd() = default;
	}

	/// <summary>
	/// Adds <paramref name="count"/> default elements at the end.
	/// </summary>
	public void AddRange(int count)
	{
		if(count < 0) throw new ArgumentOutOfRangeException(nameof(count));
		EnsureCapacity(_count + count);
		for(int i = 0; i < count; i++)
		{
			_array![_count + i] = default;
		}

		_count += count;
	}

	public void AddRange(IEnumerable<T> items)
	{
		foreach(var item in items)
		{
			Add(item);
		}
	}

	/// <summary>
	/// Adds an element and returns a reference to it, to fill in place.
	/// </summary>
	public ref T RefAdd()
	{
		EnsureCapacity(_count + 1);
		_count++;
		return ref _array!.GetRef(_count - 1);
	}

	public void Insert(int index, in T item)
	{
		if((uint)index > (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
		EnsureCapacity(_count + 1);
		for(int i = _count; i > index; i--)
		{
			_array![i] = _array[i - 1];
		}

		_array![index] = item;
		_count++;
	}

	public ref T GetRef(int index, bool readOnly = false)
	{
		if((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
		return ref _array!.GetRef(index, readOnly);
	}

	public void RemoveAt(int index)
	{
		RemoveRange(index, 1);
	}

	/// <summary>
	/// Removes elements and moves the later ones down, keeping their order.
	/// </summary>
	public void RemoveRange(int index, int count)
	{
		if(index < 0 || count < 0 || index + count > _count) throw new ArgumentOutOfRangeException(nameof(index));
		for(int i = index; i + count < _count; i++)
		{
			_array![i] = _array[i + count];
		}

		_count -= count;
	}

	/// <summary>
	/// Empties the list; the array is kept for reuse.
	/// </summary>
	public void Clear()
	{
		_count = 0;
	}

	public void CopyTo(T[] array, int arrayIndex)
	{
		for(int i = 0; i < _count; i++)
		{
			array[arrayIndex + i] = _array![i];
		}
	}

	/// <summary>
	/// Copies <paramref name="count"/> elements from <paramref name="index"/> into a graphics
	/// array (which may be this list's own <see cref="InternalArray"/>) at <paramref name="arrayIndex"/>.
	/// </summary>
	public void CopyTo(int index, GraphicsArray<T> array, int arrayIndex, int count)
	{
		if(index < 0 || count < 0 || index + count > _count) throw new ArgumentOutOfRangeException(nameof(index));
		if(arrayIndex < 0 || arrayIndex + count > array.Size) throw new ArgumentOutOfRangeException(nameof(arrayIndex));
		if(array == _array && arrayIndex > index)
		{
			// Overlapping ranges of one array are copied from the end.
			for(int i = count - 1; i >= 0; i--)
			{
				array[arrayIndex + i] = _array![index + i];
			}
		}
		else
		{
			for(int i = 0; i < count; i++)
			{
				array[arrayIndex + i] = _array![index + i];
			}
		}
	}

	public void UploadHint()
	{
		_array?.UploadHint();
	}

	/// <summary>
	/// Draws the elements in order.
	/// </summary>
	public void Draw(GraphicsManager gfx)
	{
		if(_count > 0)
		{
			gfx.Draw(_array!, 0, _count);
		}
	}

	public void Dispose()
	{
		_array?.Dispose();
		_array = null;
		_count = 0;
	}

	private void EnsureCapacity(int needed)
	{
		if(_array is null)
		{
			_array = _gfx.CreateGraphicsArray<T>(Math.Max(_initialCapacity, needed), _perfMode);
		}
		else if(_array.Size < needed)
		{
			_array.Resize(Math.Max(_array.Size * 2, needed), true);
		}
	}
}
