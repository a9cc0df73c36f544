/*
 * Keeps a native CPU copy of the elements, which indexer writes and writable pointers mark as
 * dirty, and copies that whole copy into the D3D11 buffer when UpdateDirtyData runs, which
 * UploadHint calls on demand. Reads come from the CPU copy and never touch the GPU buffer.
 * Construction registers the array with the graphics manager, and disposal, whether explicit or
 * from the finalizer, frees the native copy and unregisters it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using SharpDX.Direct3D11;

using Halfling.Performance;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// A dynamic graphics array.
	/// </summary>
	/// <typeparam name="T">The type of the elements in the array.</typeparam>
	unsafe partial class D3D11DynamicGraphicsArray<T> : D3D11BaseGraphicsArray<T>
		where T : unmanaged
	{
		private readonly D3D11GraphicsManager _gfx;
		private T* _data;
		private int _size;
		private bool _dirty;

		// Disposal
		private bool _disposed;
		private WeakReference<IDisposable> _wr;

		public override T this[int i]
		{
			get
			{
				if (_disposed)
					throw new ObjectDisposedException(GetType().Name);

				if (i < 0 || i >= _size)
					throw new ArgumentOutOfRangeException(nameof(i));

				return _data[i];
			}

			set
			{
				if (_disposed)
					throw new ObjectDisposedException(GetType().Name);

				if (i < 0 || i >= _size)
					throw new ArgumentOutOfRangeException(nameof(i));

				_data[i] = value;
				// Marks the CPU copy as newer than the GPU buffer, so the next UpdateDirtyData
				// uploads it.
				_dirty = true;
			}
		}

		public override int Size => _size;

		internal D3D11DynamicGraphicsArray(D3D11GraphicsManager gfx, int size, T[]? initData)
			: base(PerformanceMode.LowWriteOccasionalRead)
		{
			_gfx = gfx;

			_gfx.AddOwnedDisposable(this, out _wr);
			ResizeImpl(size, initData, false);
		}

		~D3D11DynamicGraphicsArray()
		{
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// The GPU buffer is a managed object and is released only on an explicit dispose,
				// while the native memory below is freed on both paths.
				if (disposing)
				{
					GC.SuppressFinalize(this);
					_vertices?.Dispose();
				}

				if (_data != null)
				{
					NativeMemory.AlignedFree(_data);
					_data = null;
				}

				_gfx.RemoveOwnedDisposable(ref _wr!);
				_disposed = true;
			}

			// Dispose base.
			base.Dispose(disposing);
		}

		/// <inheritdoc/>
		public override void Resize(int size, bool keepData = true)
		{
			if (_disposed)
				throw new ObjectDisposedException(GetType().Name);

			if (size < 0)
				throw new ArgumentOutOfRangeException(nameof(size));

			ResizeImpl(size, null, keepData);
		}

		/// <inheritdoc/>
		public override void UploadHint()
		{
			if (_disposed)
				throw new ObjectDisposedException(GetType().Name);

			UpdateDirtyData();
		}


		public override T* GetUnsafeTempPointer(bool readOnly)
		{
			if (_disposed)
				throw new ObjectDisposedException(GetType().Name);

			// A writable pointer can change any element, so the whole array is treated as
			// modified.
			if (!readOnly)
				_dirty = true;

			return _data;
		}

		internal override void UpdateDirtyData()
		{
			if (_dirty)
			{
				// With zero elements nothing is mapped, but the dirty flag is still cleared.
				if (_size > 0)
				{
					// Mapping and unmapping go through the shared device context, so they are
					// serialized under ContextLock.
					lock (_gfx.ContextLock)
					{
						// WriteDiscard returns memory without the old contents, so every element
						// is copied, not only the changed ones: 100 elements of a 16-byte T copy
						// 1600 bytes.
						IntPtr data = _gfx.Context.MapSubresource(_vertices!, 0, MapMode.WriteDiscard, MapFlags.None).DataPointer;
						var dataSz = (uint)(_size * sizeof(T));
						Unsafe.CopyBlock(data.ToPointer(), _data, dataSz);
						_gfx.Context.UnmapSubresource(_vertices!, 0);
					}
				}

				_dirty = false;
			}
		}
	}
}
