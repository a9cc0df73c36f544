/*
 * Keeps an array of unmanaged values in aligned native memory and mirrors it into the Direct3D
 * resource held in _vertices. Writes through the indexer or a writable pointer only set a dirty
 * flag. UpdateDirtyData, called directly or through UploadHint, later copies the whole array to
 * the GPU in one UpdateSubresource call under the manager's context lock. The instance registers
 * itself with the graphics manager on construction and unregisters on disposal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using BindFlags = SharpDX.Direct3D11.BindFlags;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Halfling.Graphics.D3D11;

internal partial class D3D11StaticGraphicsArray<T> : D3D11BaseGraphicsArray<T> where T : unmanaged
{
    private readonly D3D11GraphicsManager _gfx;

    /// <summary>
    /// Raw native buffer released with NativeMemory.AlignedFree, so the indexer checks bounds
    /// against _size by hand before touching it.
    /// </summary>
    private unsafe T* _data = null;
    private int _size;
    private bool _dirty;

    private bool _disposed;
    private WeakReference<IDisposable> _wr;

    public override unsafe T this[int i]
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
            // Only marks the array; the GPU copy stays stale until UpdateDirtyData runs.
            _dirty = true;
        }
    }

    public override int Size => _size;

    internal D3D11StaticGraphicsArray(D3D11GraphicsManager gfx, int size, T[]? initData) :
        base(PerformanceMode.Immutable)
    {
        _gfx = gfx;

        // Registers with the manager, which hands back the weak reference later given to
        // RemoveOwnedDisposable.
        _gfx.AddOwnedDisposable(this, out _wr);

        ResizeImpl(size, initData, false);
    }

    ~D3D11StaticGraphicsArray()
    {
        Dispose(false);
    }

    protected override unsafe void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);

                _vertices?.Dispose();
            }

            // Runs on both the Dispose and the finalizer path, because the garbage collector never
            // reclaims native memory.
            if (_data != null)
            {
                NativeMemory.AlignedFree(_data);
                _data = null;
            }

            _gfx.RemoveOwnedDisposable(ref _wr);

            _disposed = true;
        }

        // Reached even when already disposed, so repeated Dispose calls still get to the base
        // class.
        base.Dispose(disposing);
    }

    public override void Resize(int size, bool keepData = true)
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().Name);

        if (size < 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        ResizeImpl(size, null, keepData);
    }

    public override void UploadHint()
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().Name);

        UpdateDirtyData();
    }

    public override unsafe T* GetUnsafeTempPointer(bool readOnly)
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().Name);

        // The flag is set up front because the caller writes through the pointer after this
        // returns, where no setter can see the change.
        if (!readOnly)
            _dirty = true;

        return _data;
    }

    internal override unsafe void UpdateDirtyData()
    {
        if (_dirty)
        {
            if (_size > 0)
            {
                // Byte size of the whole array, used as both row and slice pitch: 100 elements of
                // a 16-byte T give 1600.
                var rSize = _size * sizeof(T);
                var data = new DataBox((nint)_data, rSize, rSize);

                lock (_gfx.ContextLock)
                    _gfx.Context.UpdateSubresource(data, _vertices);
            }

            // Cleared even when _size is 0 and nothing was uploaded.
            _dirty = false;
        }
    }
}
