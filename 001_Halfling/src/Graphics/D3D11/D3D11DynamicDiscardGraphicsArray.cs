/*
 * Holds an array of T elements in a Direct3D 11 dynamic vertex buffer that the CPU writes through
 * a mapped pointer. The constructor creates and maps the buffer. Element access writes at index
 * times the element's TotalLength. UploadHint unmaps the buffer so the GPU can use it. The next
 * write maps it again with WriteDiscard, which leaves earlier contents undefined, so reads after
 * an upload throw. Every device-context call runs on the main thread while holding the manager's
 * ContextLock.
 */
namespace Halfling.Graphics.D3D11
{
	using System;
	using System.Runtime.CompilerServices;
	using SharpDX.Direct3D11;
	using Buffer = SharpDX.Direct3D11.Buffer;

	internal class D3D11DynamicDiscardGraphicsArray<T> : D3D11BaseGraphicsArray<T> where T : struct
	{
		internal D3D11DynamicDiscardGraphicsArray(
			D3D11GraphicsManager gfx,
			int size,
			T[] initData)
			: base(PerformanceMode.LocalHint)
		{
			this._gfx = gfx;
			// The manager keeps a weak reference to this instance, and the handle it returns in
			// _wr is needed to unregister it in Dispose.
			this._gfx.AddOwnedDisposable(this, out this._wr);
			// This creates, maps and fills the first buffer, so a new array can be written at once
			// without a map call.
			this.ResizeImpl(size, initData, false);
		}

		~D3D11DynamicDiscardGraphicsArray()
		{
			// On the finalizer path the buffer is neither unmapped nor disposed, because that
			// needs the device context and the main thread.
			this.Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this._gfx.AssertOnMainThread();
			}

			if (!this._disposed)
			{
				if (disposing)
				{
					GC.SuppressFinalize(this);

					// The buffer has to be unmapped before it is disposed, and the unmap must hold
					// the same lock as the other context calls.
					lock (this._gfx.ContextLock)
					{
						if (this._data != IntPtr.Zero)
						{
							this._gfx.AssertOnMainThread();
							using (MeasureTime.LogIfExceeds("D3D11DynamicDiscardGraphicsArray.Dispose()->UnmapSubresource"))
							{
								this._gfx.Context.UnmapSubresource(this._vertices, 0);
							}
							this._data = IntPtr.Zero;
						}
						this._vertices?.Dispose();
					}
				}

				// This runs on both the dispose path and the finalizer path, so the manager stops
				// tracking the instance either way.
				this._gfx.RemoveOwnedDisposable(ref this._wr);
				this._disposed = true;
			}

			base.Dispose(disposing);
		}

		public override unsafe ref T GetRef(int index, bool readOnly = false)
		{
			if (this._disposed)
			{
				throw new ObjectDisposedException(this.GetType().Name);
			}

			if ((index < 0) || (index >= this._size))
			{
				throw new ArgumentOutOfRangeException("index");
			}

			// After an upload the buffer is unmapped, and mapping it again with WriteDiscard drops its
			// contents, so a read has nothing to return.
			if (readOnly && (this._data == IntPtr.Zero))
			{
				throw new NotSupportedException("Reading a D3D11DynamicDiscardGraphicsArray after UploadHint is not supported: mapping it again with WriteDiscard drops its contents.");
			}

			// Maps on first write access after an upload, so the pointer below is valid.
			this.MapData();

			// The offset is in bytes: with a TotalLength of 12, index 3 points 36 bytes past the
			// mapped start.
			return ref Unsafe.AsRef<T>((byte*)(IntPtr)this._data + index * PrimitiveInfos<T>.Info.TotalLength);
		}

		public override unsafe T this[int i]
		{
			get
			{
				if (this._disposed)
				{
					throw new ObjectDisposedException(this.GetType().Name);
				}

				if (i < 0 || i >= this._size)
				{
					throw new ArgumentOutOfRangeException("i");
				}

				// See GetRef: after an upload the stored values cannot be read back.
				if (this._data == IntPtr.Zero)
				{
					throw new NotSupportedException("Reading a D3D11DynamicDiscardGraphicsArray after UploadHint is not supported: mapping it again with WriteDiscard drops its contents.");
				}

				return Unsafe.AsRef<T>((byte*)(IntPtr)this._data + i * PrimitiveInfos<T>.Info.TotalLength);
			}

			set
			{
				if (this._disposed)
				{
					throw new ObjectDisposedException(this.GetType().Name);
				}

				if (i < 0 || i >= this._size)
				{
					throw new ArgumentOutOfRangeException("i");
				}

				// A set maps the buffer again if an upload unmapped it, which discards whatever
				// the buffer held before.
				this.MapData();

				Unsafe.Copy(
					(byte*)(IntPtr)this._data + i * PrimitiveInfos<T>.Info.TotalLength,
					ref value);
			}
		}

		public override void Resize(int size, bool keepData = true)
		{
			if (this._disposed)
			{
				throw new ObjectDisposedException(this.GetType().Name);
			}

			if (size < 0)
			{
				throw new ArgumentOutOfRangeException("size");
			}

			// After an upload the buffer is unmapped and its contents cannot be read back, so there
			// is no old data to copy.
			if (keepData && (this._data == IntPtr.Zero) && (this._size > 0))
			{
				throw new NotSupportedException("Resizing a D3D11DynamicDiscardGraphicsArray after UploadHint and keeping its data is not supported: its contents cannot be read back.");
			}

			// Passing null for the initial data means that, when keepData is true, the old mapped
			// contents are copied instead.
			this.ResizeImpl(size, null, keepData);
		}

		public override int Size
		{
			get
			{
				return this._size;
			}
		}

		public override void UploadHint()
		{
			if (this._disposed)
			{
				throw new ObjectDisposedException(this.GetType().Name);
			}

			this._gfx.AssertOnMainThread();

			// After this the pointer is zero, so the next write maps the buffer afresh.
			this.UpdateDirtyData();
		}

		public override IntPtr GetUnsafeTempPointer(bool readOnly)
		{
			if (this._disposed)
			{
				throw new ObjectDisposedException(this.GetType().Name);
			}

			// See GetRef: after an upload the stored values cannot be read back.
			if (readOnly && (this._data == IntPtr.Zero))
			{
				throw new NotSupportedException("Reading a D3D11DynamicDiscardGraphicsArray after UploadHint is not supported: mapping it again with WriteDiscard drops its contents.");
			}

			this.MapData();

			return this._data;
		}

		internal override void UpdateDirtyData()
		{
			this._gfx.AssertOnMainThread();

			// When the buffer is already unmapped this does nothing, so calling it twice is
			// harmless.
			if (this._data != IntPtr.Zero)
			{
				lock (this._gfx.ContextLock)
				{
					using (MeasureTime.LogIfExceeds("D3D11DynamicDiscardGraphicsArray.UpdateDirtyData()->UnmapSubresource"))
					{
						this._gfx.Context.UnmapSubresource(this._vertices, 0);
					}
				}
				this._data = IntPtr.Zero;
			}
		}

		private unsafe void ResizeImpl(int size, T[] initData, bool keepData)
		{
			this._gfx.AssertOnMainThread();

			// The old buffer and its pointer stay alive until their contents have been copied into
			// the new buffer, and are released only after that.
			Buffer oldBuffer = this._vertices;
			IntPtr oldPtr = this._data;

			if (size > 0)
			{
				PrimitiveInfo info = PrimitiveInfos<T>.Info;
				int totalLength1 = info.TotalLength;
				// Four elements with a TotalLength of 12 give a buffer of 48 bytes.
				int sizeInBytes = size * totalLength1;
				BufferDescription description = new BufferDescription
				{
					BindFlags = BindFlags.VertexBuffer,
					CpuAccessFlags = CpuAccessFlags.Write,
					OptionFlags = ResourceOptionFlags.None,
					SizeInBytes = sizeInBytes,
					StructureByteStride = 0,
					Usage = ResourceUsage.Dynamic
				};
				lock (this._gfx.ContextLock)
				{
					using (MeasureTime.LogIfExceeds("D3D11DynamicDiscardGraphicsArray.ResizeImpl()->new Buffer"))
					{
						// The buffer is created with no initial data, and its contents are written
						// through the map below.
						this._vertices = new Buffer(this._gfx.Device, IntPtr.Zero, description);
					}
					using (MeasureTime.LogIfExceeds("D3D11DynamicDiscardGraphicsArray.ResizeImpl()->MapSubresource"))
					{
						this._data = this._gfx.Context.MapSubresource(
							this._vertices,
							0,
							MapMode.WriteDiscard,
							MapFlags.None).DataPointer;
					}
				}

				if (initData != null)
				{
					// The array is pinned so the GC cannot move it during the raw copy, and
					// initData must hold at least size elements.
					var handle = System.Runtime.InteropServices.GCHandle.Alloc(
						initData,
						System.Runtime.InteropServices.GCHandleType.Pinned);
					Unsafe.CopyBlock(
						(byte*)(IntPtr)this._data,
						(byte*)handle.AddrOfPinnedObject(),
						(uint)sizeInBytes);
					handle.Free();
				}
				else if (keepData)
				{
					// This is the old byte length. It is zero when the array was empty, and then
					// nothing is copied.
					int totalLength2 = this._size * totalLength1;

					if (totalLength2 > 0)
					{
						// Shrinking from 4 to 2 elements of 12 bytes copies Min(48, 24) = 24
						// bytes, while growing copies only the old bytes.
						Unsafe.CopyBlock(
							(byte*)(IntPtr)this._data,
							(byte*)(IntPtr)oldPtr,
							(uint)Mathx.Min(totalLength2, sizeInBytes));
					}
				}
			}
			else
			{
				// A size of zero leaves the array with no buffer and no mapping.
				this._data = IntPtr.Zero;
				this._vertices = null;
			}

			if (oldBuffer != null)
			{
				lock (this._gfx.ContextLock)
				{
					if (oldPtr != IntPtr.Zero)
					{
						using (MeasureTime.LogIfExceeds("D3D11DynamicDiscardGraphicsArray.ResizeImpl()->UnmapSubresource"))
						{
							this._gfx.Context.UnmapSubresource(oldBuffer, 0);
						}
						oldPtr = IntPtr.Zero;
					}
					using (MeasureTime.LogIfExceeds("D3D11DynamicDiscardGraphicsArray.ResizeImpl()->oldBuffer.Dispose()"))
					{
						oldBuffer.Dispose();
					}
				}
			}

			// The size is updated last because the copy above reads the old _size.
			this._size = size;
		}

		private void MapData()
		{
			this._gfx.AssertOnMainThread();

			// Mapping happens only when the buffer is not already mapped, so repeated writes
			// between uploads keep writing through the same pointer.
			if (this._data == IntPtr.Zero)
			{
                lock (this._gfx.ContextLock)
                {
					using (MeasureTime.LogIfExceeds("D3D11DynamicDiscardGraphicsArray.MapData()->MapSubresource"))
					{
						this._data = this._gfx.Context.MapSubresource(
							this._vertices,
							0,
							MapMode.WriteDiscard,
							MapFlags.None).DataPointer;
					}
				}
			}
		}

		private readonly D3D11GraphicsManager _gfx;
		private IntPtr _data;
		private int _size;
		private bool _disposed;
		private WeakReference<IDisposable> _wr;
	}
}
