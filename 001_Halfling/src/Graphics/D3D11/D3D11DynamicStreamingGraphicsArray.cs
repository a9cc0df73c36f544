/*
 * Lets callers write straight into mapped GPU buffer memory instead of keeping a CPU copy. The
 * first write, through the indexer or GetUnsafeTempPointer, maps the buffer with WriteDiscard and
 * keeps that mapping in _data. UpdateDirtyData, also reached through UploadHint, unmaps the buffer
 * and resets _data to null, so the next write maps again and starts from discarded contents.
 * Reading is rejected, and resizing cannot keep existing data.
 */
using System;

using SharpDX.Direct3D11;

using Halfling.Performance;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// A dynamically streaming graphics array.
	/// </summary>
	/// <typeparam name="T">The type of the elements in the array.</typeparam>
	unsafe partial class D3D11DynamicStreamingGraphicsArray<T> : D3D11BaseGraphicsArray<T>
		where T : unmanaged
	{
		private readonly D3D11GraphicsManager _gfx;
		/// <summary>
		/// Non-null only while the buffer is mapped; it points into the mapped buffer memory, not
		/// into memory this class allocates.
		/// </summary>
		private T* _data;
		private int _size;

		// Disposal
		private bool _disposed;
		private WeakReference<IDisposable> _wr;

		public override T this[int i]
		{
			get => throw new NotSupportedException($"Reading from {nameof(PerformanceMode.DynamicStreaming)} graphics arrays is not supported.");
			set
			{
				if (_disposed)
					throw new ObjectDisposedException(GetType().Name);

				if (i < 0 || i >= _size)
					throw new ArgumentOutOfRangeException(nameof(i));

				// Maps lazily, so consecutive writes before the next UpdateDirtyData share one
				// mapping.
				MapData();
				_data[i] = value;
			}
		}

		public override int Size => _size;

		internal D3D11DynamicStreamingGraphicsArray(D3D11GraphicsManager gfx, int size, T[]? initData)
			: base(PerformanceMode.DynamicStreaming)
		{
			_gfx = gfx;

			_gfx.AddOwnedDisposable(this, out _wr);
			ResizeImpl(size, initData);
		}

		~D3D11DynamicStreamingGraphicsArray()
		{
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					GC.SuppressFinalize(this);

					// A buffer that is still mapped at disposal is unmapped before the buffer
					// itself is released.
					if (_data != null)
					{
						lock (_gfx.ContextLock)
						{
							_gfx.Context.UnmapSubresource(_vertices!, 0);
						}

						_data = null;
					}

					_vertices!.Dispose();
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

			// The class holds no CPU copy of the elements to carry over, so only keepData set to
			// false is accepted.
			if (keepData)
				throw new NotSupportedException($"Resizing a {nameof(PerformanceMode.DynamicStreaming)} graphics array and keeping its existing data is not supported.");

			ResizeImpl(size, null);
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

			// Read access is refused because the pointer leads into memory mapped with
			// WriteDiscard.
			if (readOnly)
				throw new NotSupportedException($"Reading from {nameof(PerformanceMode.DynamicStreaming)} graphics arrays is not supported.");

			MapData();
			return _data;
		}

		internal override void UpdateDirtyData()
		{
			if (_data != null)
			{
				lock (_gfx.ContextLock)
				{
					_gfx.Context.UnmapSubresource(_vertices!, 0);
				}

				// Clearing _data lets MapData map again on the next write.
				_data = null;
			}
		}

		private void MapData()
		{
			if (_data == null)
			{
				lock (_gfx.ContextLock)
					_data = (T*)_gfx.Context.MapSubresource(_vertices!, 0, MapMode.WriteDiscard, MapFlags.None).DataPointer;
			}
		}
	}
}
