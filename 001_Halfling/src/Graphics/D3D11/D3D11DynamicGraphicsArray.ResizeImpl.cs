using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using SharpDX.Direct3D11;

using Buffer = SharpDX.Direct3D11.Buffer;

namespace Halfling.Graphics.D3D11
{
	unsafe partial class D3D11DynamicGraphicsArray<T>
	{
		/// <summary>
		/// Replaces the CPU copy and the GPU buffer with ones of the new size. Kept elements (the
		/// first min(old, new) when keepData is set) or initData fill the new copy; the rest is
		/// undefined. The copy is marked dirty, so the next draw or UploadHint rewrites the
		/// buffer. The GPU buffer always holds at least one element, because Direct3D has no
		/// empty buffers.
		/// </summary>
		private void ResizeImpl(int size, T[]? initData, bool keepData)
		{
			T* newData = (T*)NativeMemory.AlignedAlloc((nuint)(Math.Max(size, 1) * sizeof(T)), 16);
			if (initData != null)
			{
				fixed (T* src = initData)
					Unsafe.CopyBlock(newData, src, (uint)(Math.Min(size, initData.Length) * sizeof(T)));
			}
			else if (keepData && _data != null)
			{
				Unsafe.CopyBlock(newData, _data, (uint)(Math.Min(size, _size) * sizeof(T)));
			}

			if (_data != null)
				NativeMemory.AlignedFree(_data);
			_data = newData;
			_size = size;

			var debugName = _vertices?.DebugName;
			_vertices?.Dispose();
			// Dynamic usage with CPU write access, rewritten through MapSubresource with
			// WriteDiscard in UpdateDirtyData.
			_vertices = new Buffer(_gfx.Device, new BufferDescription()
			{
				BindFlags = BindFlags.VertexBuffer,
				CpuAccessFlags = CpuAccessFlags.Write,
				OptionFlags = ResourceOptionFlags.None,
				SizeInBytes = Math.Max(size, 1) * sizeof(T),
				StructureByteStride = 0,
				Usage = ResourceUsage.Dynamic
			});
			_vertices.DebugName = debugName;

			_dirty = true;
		}
	}
}
