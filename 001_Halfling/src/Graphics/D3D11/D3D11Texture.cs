/*
 * Wraps a 2D Direct3D 11 texture together with its shader resource view and, unless the texture is
 * immutable, a CPU-side TextureData copy of every mip level. The constructor picks usage and CPU
 * access from the performance mode, uploads all mip levels as initial data, and releases the CPU
 * copy for immutable textures. Pixel writes and writable pointers change only the CPU copy and set
 * _dataDirty; while the texture is bound they also raise a dirty flag on the graphics manager.
 * UpdateDirtyData then pushes every mip level to the GPU, and GetSamplerState picks a cached
 * sampler from the three sampling properties.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Halfling.Geometry;
using SharpDX;
using SharpDX.Direct3D11;
using Resource = SharpDX.Direct3D11.Resource;

namespace Halfling.Graphics.D3D11;

internal class D3D11Texture : Texture, ID3D11Texture
{
    private readonly D3D11GraphicsManager _gfx;

    /// <summary>
    /// Null for immutable textures once construction ends, so each CPU data access first rejects
    /// the immutable mode before dereferencing it.
    /// </summary>
    private readonly TextureData? _data;
    private bool _dataDirty;

    private Texture2D _tex2D;
    private ShaderResourceView _resourceView;

    /// <summary>
    /// Counts current bindings through the ID3D11Texture methods; changes notify the manager only
    /// while it is above zero.
    /// </summary>
    private int _bindCount;
    private bool _disposed;

    private TextureSampleMode p_sampleMode = TextureSampleMode.LinearNoMips;
    public override TextureSampleMode SampleMode
    {
        get => p_sampleMode;
        set
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(D3D11Texture));
            if (!Enum.IsDefined(value))
                throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureSampleMode));

            p_sampleMode = value;
            // An unbound texture raises no manager flag; the new mode takes effect the next time
            // GetSamplerState reads it.
            if (_bindCount > 0)
                _gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
        }
    }

    private TextureUVMode p_uMode;
    public override TextureUVMode UMode
    {
        get => p_uMode;
        set
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(D3D11Texture));
            if (!Enum.IsDefined(value))
                throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureUVMode));

            p_uMode = value;
            if (_bindCount > 0)
                _gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
        }
    }

    private TextureUVMode p_vMode;
    public override TextureUVMode VMode
    {
        get => p_vMode;
        set
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(D3D11Texture));
            if (!Enum.IsDefined(value))
                throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureUVMode));

            p_vMode = value;
            if (_bindCount > 0)
                _gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
        }
    }

    public override IntColor this[int x, int y, int mipLevel = 0]
    {
        get
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(D3D11Texture));
            if (PerformanceMode == PerformanceMode.Immutable)
                throw new InvalidOperationException("Cannot access texture data of immutable textures.");

            return _data![x, y, mipLevel];
        }
        set
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(D3D11Texture));
            if (PerformanceMode == PerformanceMode.Immutable)
                throw new InvalidOperationException("Cannot access texture data of immutable textures.");

            _data![x, y, mipLevel] = value;
            // Marks the CPU copy as newer than the GPU texture; UploadHint or UpdateDirtyData
            // copies it across.
            _dataDirty = true;
            if (_bindCount > 0)
                _gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureData;
        }
    }

    public override IntVector2 ActualSize { get; }
    public override int MipLevels { get; }

    public override string? DebugName
    {
        // The getter reads only the texture's name, while the setter names both the texture and
        // the view.
        get => _tex2D.DebugName;
        set
        {
            _tex2D.DebugName = value;
            _resourceView.DebugName = value;
        }
    }

    ShaderResourceView ID3D11Texture.ResourceView => _resourceView;

    internal D3D11Texture(D3D11GraphicsManager gfx, TextureData data, bool ownsData, CreationParameters createParams,
        PerformanceMode perfMode, IntVector2 sourceSize) : base(createParams, perfMode, sourceSize)
    {
        if (gfx is null)
            throw new ArgumentNullException(nameof(gfx));

        _gfx = gfx;

        // With ownsData false the caller's data is cloned, so later edits on either side do not
        // reach the other.
        _data = ownsData ? data : data.Clone();
        SourceSize = sourceSize;
        ActualSize = _data.PixelSize;
        MipLevels = _data.MipLevels;

        // Determine resource usage and CPU access flags based on the performance mode.
        SharpDX.Direct3D11.ResourceUsage resUsage;
        SharpDX.Direct3D11.CpuAccessFlags cpuAccess;

        // ReadWriteFast gets default usage with no CPU access and is updated through
        // UpdateSubresource. WriteOnlyFast gets dynamic usage with CPU write so it can be mapped.
        // Immutable can receive data only here, at creation.
        switch (PerformanceMode)
        {
            case PerformanceMode.ReadWriteFast:
                resUsage = SharpDX.Direct3D11.ResourceUsage.Default;
                cpuAccess = SharpDX.Direct3D11.CpuAccessFlags.None;
                break;
            case PerformanceMode.WriteOnlyFast:
                resUsage = SharpDX.Direct3D11.ResourceUsage.Dynamic;
                cpuAccess = SharpDX.Direct3D11.CpuAccessFlags.Write;
                break;
            case PerformanceMode.Immutable:
                resUsage = SharpDX.Direct3D11.ResourceUsage.Immutable;
                cpuAccess = SharpDX.Direct3D11.CpuAccessFlags.None;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        Texture2DDescription texDesc = new()
        {
            // BindFlags: ShaderResource
            // ResourceOptionFlags: MiscFlags None
            ArraySize = 1,
            BindFlags = BindFlags.ShaderResource,
            CpuAccessFlags = cpuAccess,
            Format = GetTextureFormat(_data.Format),
            Width = ActualSize.X,
            Height = ActualSize.Y,
            MipLevels = MipLevels,
            SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
            OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.None,
            Usage = resUsage
        };

        // Extract data for SubresourceData struct.
        var texData = new DataBox[_data.MipLevels];
        // One DataBox per mip level, filled with that level's pointer and pitches; the level size
        // output is discarded.
        for (var i = 0; i < texData.Length; i++)
        {
            ref var texDatum = ref texData[i];
            _data.GetMipLevelData(i, out texDatum.DataPointer, out _, out texDatum.SlicePitch,
                out texDatum.RowPitch);
        }

        // The mip boxes are passed as initial data, which is the only way an immutable texture
        // gets its pixels.
        _tex2D = new Texture2D(_gfx.Device, texDesc, texData);
        _resourceView = new ShaderResourceView(_gfx.Device, _tex2D);

        // We don't need a TextureData - we have the Texture2D now.
        if (PerformanceMode == PerformanceMode.Immutable)
        {
            // With the copy gone, the indexer, Clone, UploadHint and GetUnsafeTempPointer all
            // throw for immutable textures instead of reading null.
            _data.Dispose();
            _data = null;
        }
    }

    ~D3D11Texture()
    {
        Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
        // Base class disposal runs under the context lock on every call, including repeated calls
        // and the finalizer path.
        lock (_gfx.ContextLock)
            base.Dispose(disposing);

        if (!_disposed)
        {
            // Direct3D objects and the CPU copy are released only on an explicit Dispose; the
            // finalizer path just marks the texture disposed.
            if (disposing)
            {
                GC.SuppressFinalize(this);

                _resourceView?.Dispose();
                _resourceView = null;

                _tex2D?.Dispose();
                _tex2D = null;

                _data?.Dispose();
            }

            _disposed = true;
        }
    }

    public override Texture Clone(PerformanceMode perfMode)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(D3D11Texture));
        if (PerformanceMode == PerformanceMode.Immutable)
            throw new InvalidOperationException("Cannot clone immutable textures.");

        // Builds the copy from this texture's CPU data with ownsData false, so the constructor
        // clones it. The sampler settings are copied in the initializer, which runs after the
        // constructor while the new texture's bind count is still 0.
        return new D3D11Texture(_gfx, _data!, false, CreateParams, perfMode, SourceSize)
            {
                UMode = UMode,
                VMode = VMode,
                SampleMode = SampleMode
            };
    }

    public override void UploadHint()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(D3D11Texture));
        if (PerformanceMode == PerformanceMode.Immutable)
            throw new InvalidOperationException($"Cannot call UploadHint() on immutable textures.");

        if (_dataDirty)
        {
            // The manager's buffered dynamic primitives are flushed before the new pixels are
            // uploaded, so that work goes out ahead of the texture change.
            _gfx.FlushBufferedDynamicPrimitives(false);
            ((ID3D11Texture)this).UpdateDirtyData();
        }
    }

    public override IntPtr GetUnsafeTempPointer(int mipLevel, out int strideBytes, bool readOnly)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(D3D11Texture));
        if (PerformanceMode == PerformanceMode.Immutable)
            throw new InvalidOperationException("Cannot access texture data of immutable textures.");

        if (!readOnly)
        {
            // Marked dirty before any write, because writes through the returned pointer happen
            // where no setter can see them.
            _dataDirty = true;
            if (_bindCount > 0)
                _gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureData;
        }

        // Returns the CPU copy's pixel pointer for that level, with its row pitch as strideBytes.
        _data!.GetMipLevelData(mipLevel, out var pixels, out _, out _, out strideBytes);
        return pixels;
    }

    /// <summary>
    /// Computed from the texture's size, so it also works on immutable textures, whose CPU copy
    /// has been released.
    /// </summary>
    public override IntVector2 GetMipLevelSize(int mipLevel)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(D3D11Texture));
        if (mipLevel < 0 || mipLevel >= MipLevels)
            throw new ArgumentOutOfRangeException(nameof(mipLevel));
        return TextureData.CalculateMipmapLevelSize(ActualSize, mipLevel);
    }

    /// <summary>
    /// No check against zero; each increment needs a matching decrement for the dirty notifications
    /// to stay correct.
    /// </summary>
    void ID3D11Texture.IncrementBindCount() => _bindCount += 1;

    void ID3D11Texture.DecrementBindCount() => _bindCount -= 1;

    void ID3D11Texture.UpdateDirtyData()
    {
        DataBox dBox = default;
        if (_dataDirty)
        {
            lock (_gfx.ContextLock)
            {
                if (PerformanceMode is PerformanceMode.ReadWriteFast)
                {
                    // If this is just a default-usage texture, we can just UpdateSubresource each mipmap.
                    for (var i = 0; i < MipLevels; i++)
                    {
                        _data!.GetMipLevelData(i, out dBox.DataPointer, out _, out dBox.SlicePitch, out dBox.RowPitch);
                        _gfx.Context.UpdateSubresource(dBox, _tex2D, i);
                    }
                }
                else
                {
                    // WriteOnlyFast lands here. Direct3D 11 does not allow UpdateSubresource on
                    // dynamic resources, so each level is mapped with WriteDiscard, which drops
                    // its old contents, and the full level is copied back in.
                    for (var i = 0; i < MipLevels; i++)
                    {
                        // We need to handle dynamic textures separately.
                        var mRes = _gfx.Context.MapSubresource(_tex2D, i, MapMode.WriteDiscard, MapFlags.None);
                        // CopyRect is given both the CPU pitch and the mapped RowPitch, because
                        // the driver may pad mapped rows.
                        _data!.GetMipLevelData(i, out var pixels, out var mipSize, out _, out var pitch);
                        // The copy rectangle is the full size of the current mip level.
                        TextureData.CopyRect(pixels, pitch, new IntRect(IntVector2.Zero, mipSize),
                            mRes.DataPointer, mRes.RowPitch, IntVector2.Zero);
                        _gfx.Context.UnmapSubresource(_tex2D, i);
                    }
                }
            }

            // Cleared only after every level is uploaded; a clean texture skips the lock entirely.
            _dataDirty = false;
        }
    }

    /// <summary>
    /// Indexes the manager's cached sampler table by the integer values of the three modes, which
    /// the setters restrict to defined enum values.
    /// </summary>
    SamplerState ID3D11Texture.GetSamplerState() => _gfx._samplerStates[(int)SampleMode, (int)UMode, (int)VMode];

    protected override GraphicsManager GetGraphicsManager() => _gfx;

    /// <summary>
    /// Color maps to 32-bit BGRA, Dxt1 to BC1 and Dxt5 to BC3; any other format throws, which fails
    /// texture creation.
    /// </summary>
    private static SharpDX.DXGI.Format GetTextureFormat(TextureFormat format) => format switch
    {
        TextureFormat.Color => SharpDX.DXGI.Format.B8G8R8A8_UNorm,
        TextureFormat.Dxt1 => SharpDX.DXGI.Format.BC1_UNorm,
        TextureFormat.Dxt5 => SharpDX.DXGI.Format.BC3_UNorm,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null)
    };
}
