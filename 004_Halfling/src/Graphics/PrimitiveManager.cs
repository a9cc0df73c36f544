using System;
using System.Collections.Generic;

namespace Halfling.Graphics;

/// <summary>
/// Keeps primitives in one <see cref="GraphicsList{T}"/>, drawn in one call, each owned through
/// the <see cref="ManagedPrimitive{T}"/> handle <see cref="CreatePrimitive"/> gives: disposing a
/// handle removes its primitive in O(1) by moving the last primitive into its slot.
/// </summary>
public class PrimitiveManager<T> : IDisposable where T : unmanaged
{
	private readonly GraphicsManager _gfx;
	private readonly GraphicsList<T> _list;
	private readonly List<Handle> _handles = new List<Handle>();

	public int Count => _handles.Count;

	public PrimitiveManager(GraphicsManager gfx, PerformanceMode perfMode = PerformanceMode.Dynamic)
	{
		_gfx = gfx ?? throw new ArgumentNullException(nameof(gfx));
		_list = new GraphicsList<T>(gfx, perfMode);
	}

	/// <summary>
	/// Adds a primitive; dispose the handle to remove it.
	/// </summary>
	public ManagedPrimitive<T> CreatePrimitive(in T primitive)
	{
		_list.Add(primitive);
		var handle = new Handle(this, _handles.Count);
		_handles.Add(handle);
		return handle;
	}

	public void Draw()
	{
		_list.Draw(_gfx);
	}

	public void Dispose()
	{
		_list.Dispose();
	}

	private sealed class Handle : ManagedPrimitive<T>
	{
		private PrimitiveManager<T>? _pm;
		private int _index;

		public Handle(PrimitiveManager<T> pm, int index)
		{
			_pm = pm;
			_index = index;
		}

		public override T Value
		{
			get => _pm is null ? throw new ObjectDisposedException(nameof(ManagedPrimitive<T>)) : _pm._list[_index];
			set
			{
				if (_pm is null) throw new ObjectDisposedException(nameof(ManagedPrimitive<T>));
				_pm._list[_index] = value;
			}
		}

		public override void Dispose()
		{
			if (_pm is null)
			{
				return;
			}
			int last = _pm._handles.Count - 1;
			if (_index != last)
			{
				Handle moved = _pm._handles[last];
				_pm._handles[_index] = moved;
				_pm._list[_index] = _pm._list[last];
				moved._index = _index;
			}
			_pm._handles.RemoveAt(last);
			_pm._list.RemoveAt(last);
			// A second Dispose does nothing.
			_pm = null;
			_index = -1;
		}
	}
}
