using System;

namespace Halfling.Graphics;

/// <summary>
/// An array of primitives or vertices kept where the graphics device draws from, made by
/// <see cref="GraphicsManager.CreateGraphicsArray{T}(int, PerformanceMode)"/>.
/// </summary>
public abstract unsafe class GraphicsArray<T> : IDisposable where T : unmanaged
{
	public PerformanceMode PerformanceMode { get; }
	public virtual string? DebugName { get; set; }

	public abstract T this[int i] { get; set; }
	/// <summary>
	/// The number of elements.
	/// </summary>
	public abstract int Size { get; }

	protected GraphicsArray(PerformanceMode perfMode)
	{
		PerformanceMode = perfMode;
	}

	/// <summary>
	/// Changes the number of elements. With <paramref name="keepData"/> the elements up to the
	/// smaller of the two sizes are kept; new elements are undefined.
	/// </summary>
	public abstract void Resize(int size, bool keepData = true);

	/// <summary>
	/// A pointer to the elements, valid until the next <see cref="Resize"/> or
	/// <see cref="Dispose()"/>. Writing through it needs <paramref name="readOnly"/> false.
	/// </summary>
	public abstract T* GetUnsafeTempPointer(bool readOnly);

	/// <summary>
	/// A reference to one element, valid as long as the pointer of <see cref="GetUnsafeTempPointer"/>.
	/// </summary>
	public virtual ref T GetRef(int index, bool readOnly = false)
	{
		if((uint)index >= (uint)Size) throw new ArgumentOutOfRangeException(nameof(index));
		return ref GetUnsafeTempPointer(readOnly)[index];
	}

	/// <summary>
	/// Sends changed elements to the device now rather than at the next draw.
	/// </summary>
	public virtual void UploadHint()
	{}

	public void Dispose()
	{
		Dispose(true);
	}

	protected virtual void Dispose(bool disposing)
	{}
}
