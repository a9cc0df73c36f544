/*
 * Wraps a Direct3D 11 vertex buffer whose contents are set once, at construction, and never read
 * or changed from the CPU afterwards: the indexer, GetRef, Resize, UploadHint and
 * GetUnsafeTempPointer all throw. On creation the object registers itself with the graphics
 * manager as an owned disposable. It drops that registration when disposed, whether through
 * Dispose or through the finalizer.
 */
using System;
using SharpDX.Direct3D11;

namespace Halfling.Graphics.D3D11;

internal class D3D11ImmutableGraphicsArray<T> : D3D11BaseGraphicsArray<T>
    where T : unmanaged
{
    private readonly D3D11GraphicsManager _gfx;
    private readonly int _size;
    private bool _disposed;
    /// <summary>
    /// Handle returned by AddOwnedDisposable; it is handed back to RemoveOwnedDisposable during
    /// disposal.
    /// </summary>
    private WeakReference<IDisposable> _wr;


    public override T this[int i]
    {
        get => throw new InvalidOperationException("Cannot access the data of immutable graphics arrays.");
        set => throw new InvalidOperationException("Cannot modify the data of immutable graphics arrays.");
    }

    /// <summary>
    /// Reports the length of initData, so an empty array reports 0 even though its buffer holds one
    /// element.
    /// </summary>
    public override int Size => _size;

    /// <summary>
    /// Creates the GPU buffer filled with initData, which can never change afterwards. An empty
    /// array still gets a one-element buffer, because Direct3D has no empty buffers.
    /// </summary>
    internal unsafe D3D11ImmutableGraphicsArray(D3D11GraphicsManager gfx, T[] initData)
        : base(PerformanceMode.Immutable)
    {
        _gfx = gfx;
        _size = initData.Length;
        // Registration happens before the buffer is created, so if buffer creation throws, the
        // finalizer's Dispose(false) can still unregister.
        _gfx.AddOwnedDisposable(this, out _wr);

        // For 10 float elements SizeInBytes is 10 * 4 = 40; for zero elements it is 1 * 4 = 4.
        var desc = new BufferDescription()
        {
            BindFlags = BindFlags.VertexBuffer,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.None,
            SizeInBytes = Math.Max(_size, 1) * sizeof(T),
            StructureByteStride = 0,
            Usage = ResourceUsage.Immutable
        };
        // In C#, fixing an empty array yields a null pointer, so a zero-length array takes this
        // default value as its one-element initial data instead.
        T empty = default;
        fixed (T* data = initData)
            _vertices = new SharpDX.Direct3D11.Buffer(_gfx.Device, _size > 0 ? (IntPtr)data : (IntPtr)(&empty), desc);
    }

    ~D3D11ImmutableGraphicsArray()
    {
        Dispose(false);
    }

    /// <summary>
    /// The buffer is released only on the disposing path; the finalizer path only unregisters from
    /// the manager. The base class is told to dispose on every call, even a repeated one.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
                _vertices?.Dispose();
            }
            _gfx.RemoveOwnedDisposable(ref _wr);
            _disposed = true;
        }
        base.Dispose(disposing);
    }


    public override ref T GetRef(int index, bool readOnly = false)
    {
        throw new InvalidOperationException("Cannot access the data of immutable graphics arrays.");
    }

    public override void Resize(int size, bool keepData = true)
    {
        throw new InvalidOperationException("Cannot modify the data of immutable graphics arrays.");
    }

    public override void UploadHint()
    {
        throw new InvalidOperationException("Cannot call UploadHint() on immutable graphics arrays.");
    }

    public override unsafe T* GetUnsafeTempPointer(bool readOnly)
    {
        throw new InvalidOperationException("Cannot get a writable temp pointer for immutable graphics arrays.");
    }

    /// <summary>
    /// Nothing is ever pending, because the data cannot change after construction.
    /// </summary>
    internal override void UpdateDirtyData() { }
}
