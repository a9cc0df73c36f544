using System;
using System.Runtime.CompilerServices;

using SharpDX.Direct3D11;

using Buffer = SharpDX.Direct3D11.Buffer;

namespace Halfling.Graphics.D3D11
{
	unsafe partial class D3D11DynamicStreamingGraphicsArray<T>
	{
		/// <summary>
		/// Replaces the GPU buffer with one of the new size; nothing of the old one is kept. With
		/// initData the new buffer is mapped and filled, and stays mapped until the next upload.
		/// The buffer always holds at least one element, because Direct3D has no empty buffers.
		/// </summary>
		private void ResizeImpl(int size, T[]? initData)
		{
			// A mapped buffer must be unmapped before it is released.
			UpdateDirtyData();

			var debugName = _vertices?.DebugName;
			_vertices?.Dispose();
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
			_size = size;

			if (initData != null && size > 0)
			{
				MapData();
				fixed (T* src = initData)
					Unsafe.CopyBlock(_data, src, (uint)(Math.Min(size, initData.Length) * sizeof(T)));
			}
		}
	}
}
