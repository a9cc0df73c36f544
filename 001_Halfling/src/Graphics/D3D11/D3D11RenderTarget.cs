/*
 * Implements a render target as a B8G8R8A8 colour texture with shader-resource and render-target
 * views, plus an optional D24S8 depth+stencil texture of the same size. Changes to sampler
 * settings mark the manager's sampler states dirty only while the texture is bound, and
 * ID3D11Texture keeps that bind count. Readback, copying and mip generation first flush the
 * manager's buffered dynamic primitives, then lock the shared context before using it. Pixels are
 * read back through a staging texture that is created on first use and stays mapped until the next
 * readback or disposal.
 */
using Halfling.Geometry;
using System;
using System.ComponentModel;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace Halfling.Graphics.D3D11;

internal class D3D11RenderTarget : RenderTarget, ID3D11Texture
{
    private readonly D3D11GraphicsManager _gfx;
    private readonly SharpDX.Direct3D11.Texture2D _rgbaTex;
    private readonly SharpDX.Direct3D11.Texture2D _dsTex;
    private readonly ShaderResourceView _resourceView;
    private readonly RenderTargetView _rtView;
    private readonly DepthStencilView _dsView;
    /// <summary>
    /// Consulted only by DepthStencilView, and only when this target has no depth+stencil texture
    /// of its own.
    /// </summary>
    private DepthStencilView _linkedDSView;
    /// <summary>
    /// Created on the first GetUnsafeTempPointer call and left mapped between calls.
    /// </summary>
    private SharpDX.Direct3D11.Texture2D _staging;
    /// <summary>
    /// Net number of binds minus unbinds reported through ID3D11Texture; any positive value makes
    /// sampler-setting changes flag the manager.
    /// </summary>
    private int _bindCount;
    private bool _disposed;
    private WeakReference<IDisposable> _wr;

    private TextureSampleMode p_sampleMode = TextureSampleMode.Linear;
    private TextureUVMode p_uMode;
    private TextureUVMode p_vMode;


    public override IntVector2 ActualSize { get; }

    public override int MipLevels { get; }

    public override bool HasDepthStencil => _dsTex is not null;


    public override TextureSampleMode SampleMode
    {
        get => p_sampleMode;
        set
        {
            // IsDefined rejects out-of-range values cast into the enum, which GetSamplerState
            // would otherwise use as indexes into the sampler table.
            if (!Enum.IsDefined(value))
                throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureSampleMode));

            p_sampleMode = value;
            if (_bindCount > 0)
                _gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
        }
    }

    public override TextureUVMode UMode
    {
        get => p_uMode;
        set
        {
            if (!Enum.IsDefined(value))
                throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureUVMode));

            p_uMode = value;
            if (_bindCount > 0)
                _gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
        }
    }

    public override TextureUVMode VMode
    {
        get => p_vMode;
        set
        {
            if (!Enum.IsDefined(value))
                throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureUVMode));

            p_vMode = value;
            if (_bindCount > 0)
                _gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
        }
    }

    /// <summary>
    /// The getter reads only the colour texture's name, while the setter copies the name to every
    /// resource this target created.
    /// </summary>
    public override string DebugName
    {
        get => _rgbaTex.DebugName;
        set
        {
            _rgbaTex.DebugName = value;
            if (_dsTex is not null)
                _dsTex.DebugName = value;
            _resourceView.DebugName = value;
            _rtView.DebugName = value;
            if (_dsView is not null)
                _dsView.DebugName = value;
        }
    }

    ShaderResourceView ID3D11Texture.ResourceView => _resourceView;

    internal SharpDX.Direct3D11.Texture2D RgbaTexture => _rgbaTex;

    internal SharpDX.Direct3D11.Texture2D DepthStencilTexture => _dsTex;

    internal RenderTargetView RenderTargetView => _rtView;

    /// <summary>
    /// A depth view owned by this target takes precedence over a linked one.
    /// </summary>
    internal DepthStencilView DepthStencilView => _dsView ?? _linkedDSView;


    internal D3D11RenderTarget(D3D11GraphicsManager gfx, IntVector2 size, bool depthStencil, int mipLevels) : base(size)
    {
        if (gfx is null)
            throw new ArgumentNullException(nameof(gfx));
        // Width and height must both be positive; mipLevels is passed to Direct3D unchecked.
        if (size.X <= 0 || size.Y <= 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        _gfx = gfx;
        _gfx.AddOwnedDisposable(this, out _wr);

        ActualSize = size;
        MipLevels = mipLevels;

        Texture2DDescription rgbaDescription = new()
        {
            ArraySize = 1,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            CpuAccessFlags = CpuAccessFlags.None,
            Format = Format.B8G8R8A8_UNorm,
            Width = size.X,
            Height = size.Y,
            MipLevels = mipLevels,
            SampleDescription = new SampleDescription(1, 0),
            OptionFlags = mipLevels > 1 ? ResourceOptionFlags.GenerateMipMaps : ResourceOptionFlags.None,
            Usage = ResourceUsage.Default
        };

        _rgbaTex = new SharpDX.Direct3D11.Texture2D(_gfx.Device, rgbaDescription);
        _resourceView = new ShaderResourceView(_gfx.Device, _rgbaTex);
        _rtView = new RenderTargetView(_gfx.Device, _rgbaTex);

        if (depthStencil)
        {
            // The with-copy keeps the width, height and sample description, so depth+stencil
            // always matches the colour texture, with one mip level.
            Texture2DDescription dsDescription = rgbaDescription with
            {
                BindFlags = BindFlags.DepthStencil,
                Format = Format.D24_UNorm_S8_UInt,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None
            };

            _dsTex = new SharpDX.Direct3D11.Texture2D(_gfx.Device, dsDescription);
            _dsView = new DepthStencilView(_gfx.Device, _dsTex);
        }
    }

    ~D3D11RenderTarget()
    {
        Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
        // The base class disposes before this class releases its Direct3D objects.
        base.Dispose(disposing);

        if (!_disposed)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);

                _rgbaTex?.Dispose();
                _dsTex?.Dispose();
                _resourceView?.Dispose();
                _rtView?.Dispose();
                _dsView?.Dispose();
                // The staging texture may still be mapped from the last readback, so it is
                // unmapped under the context lock before release.
                if (_staging is not null)
                {
                    lock (_gfx.ContextLock)
                        _gfx.Context.UnmapSubresource(_staging, 0);
                    _staging.Dispose();
                }
            }
            // Unregistering runs on both the Dispose and the finalizer paths, exactly once.
            _gfx.RemoveOwnedDisposable(ref _wr);
            _disposed = true;
        }
    }

    public override void GenerateMipLevels()
    {
        // A single-level target has nothing to generate, so no flush or context call happens.
        if (MipLevels > 1)
        {
            _gfx.FlushBufferedDynamicPrimitives(false);
            lock (_gfx.ContextLock)
                _gfx.Context.GenerateMips(_resourceView);
        }
    }

    /// <summary>
    /// Only read access is allowed. The returned pointer stays valid only until the next call or
    /// disposal, which unmap the staging texture. Rows are strideBytes apart, which can exceed
    /// width times 4 bytes.
    /// </summary>
    public override IntPtr GetUnsafeTempPointer(int mipLevel, out int strideBytes, bool readOnly)
    {
        if (!readOnly)
            throw new NotSupportedException("Cannot modify render targets.");
        if (mipLevel < 0 || mipLevel >= MipLevels)
            throw new ArgumentOutOfRangeException(nameof(mipLevel));

        _gfx.FlushBufferedDynamicPrimitives(false);
        lock (_gfx.ContextLock)
        {
            IntVector2 mipSize = TextureData.CalculateMipmapLevelSize(ActualSize, mipLevel);
            // The staging texture is created once, sized for mip level 0 so every level fits, and
            // reused after that. Later calls only unmap it before copying again.
            if (_staging is null)
            {
                Texture2DDescription stagingDescription = new()
                {
                    ArraySize = 1,
                    BindFlags = BindFlags.None,
                    CpuAccessFlags = CpuAccessFlags.Read,
                    Format = Format.B8G8R8A8_UNorm,
                    Width = ActualSize.X,
                    Height = ActualSize.Y,
                    MipLevels = 1,
                    OptionFlags = ResourceOptionFlags.None,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging
                };

                _staging = new SharpDX.Direct3D11.Texture2D(_gfx.Device, stagingDescription);
            }
            else
                _gfx.Context.UnmapSubresource(_staging, 0);

            // The chosen level is copied to the top-left of the staging texture's single level. A
            // smaller mip therefore fills only the corner, with rows still one RowPitch apart.
            _gfx.Context.CopySubresourceRegion(_rgbaTex, mipLevel, null, _staging,0, 0, 0, 0);
            // A read map in Direct3D 11 waits for the queued copy to finish before returning the
            // data.
            DataBox dataBox = _gfx.Context.MapSubresource(_staging, 0, MapMode.Read, MapFlags.None);
            strideBytes = dataBox.RowPitch;
            return dataBox.DataPointer;
        }
    }

    public override void CopyTo(RenderTarget target, IntRect sourceRect, IntVector2 destLoc, bool copyRgba = true, bool copyDepthStencil = false)
    {
        if (target is null)
            throw new ArgumentNullException(nameof(target));

        // The cast throws InvalidCastException if the target is some other RenderTarget
        // implementation.
        var d3dDest = (D3D11RenderTarget)target;
        _gfx.FlushBufferedDynamicPrimitives(false);
        lock (_gfx.ContextLock)
        {
            // A rectangle covering the whole target becomes null, meaning the entire subresource.
            // For an 800x600 target, (0,0,800,600) gives null, while (0,0,400,600) is converted to
            // a region.
            ResourceRegion? sourceRegion = sourceRect.X != 0 || sourceRect.Y != 0 || sourceRect.Width != ActualSize.X || sourceRect.Height != ActualSize.Y
                ? sourceRect.ToResourceRegion() : null;

            // The colour copy is queued before the depth+stencil checks, so it has already been
            // issued if one of those checks then throws.
            if (copyRgba)
                _gfx.Context.CopySubresourceRegion(_rgbaTex, 0, sourceRegion, d3dDest._rgbaTex, 0, destLoc.X, destLoc.Y, 0);
            if (copyDepthStencil)
            {
                if (_dsTex is null)
                    throw new InvalidOperationException("copyDepthStencil was true but the source render target does not have a depth+stencil buffer.");
                if (d3dDest._dsTex is null)
                    throw new InvalidOperationException("copyDepthStencil was true but the destination render target does not have a depth+stencil buffer.");
                // Direct3D 11 copies depth and stencil only as a whole subresource to the origin,
                // and skips any other copy without an error.
                if (sourceRegion is not null || destLoc != IntVector2.Zero)
                    throw new NotSupportedException("Depth+stencil can only be copied as the whole render target, to the top left of the destination.");

                _gfx.Context.CopySubresourceRegion(_dsTex, 0, sourceRegion, d3dDest._dsTex, 0, destLoc.X, destLoc.Y, 0);
            }
        }
    }

    public override IntVector2 GetMipLevelSize(int mipLevel)
    {
        if (mipLevel < 0 || mipLevel >= MipLevels)
            throw new ArgumentOutOfRangeException(nameof(mipLevel));
        return TextureData.CalculateMipmapLevelSize(ActualSize, mipLevel);
    }

    /// <summary>
    /// Binds nest: each bind adds one and each unbind removes one.
    /// </summary>
    void ID3D11Texture.IncrementBindCount()
    {
        _bindCount++;
    }

    void ID3D11Texture.DecrementBindCount()
    {
        _bindCount--;
    }

    /// <summary>
    /// No CPU-side data is ever pending, because contents come only from rendering and copies on
    /// the GPU.
    /// </summary>
    void ID3D11Texture.UpdateDirtyData()
    { }

    SamplerState ID3D11Texture.GetSamplerState()
    {
        // The manager's sampler table is indexed by the numeric values of the sample mode, U mode
        // and V mode.
        return _gfx._samplerStates[(int)SampleMode, (int)UMode, (int)VMode];
    }

    protected override GraphicsManager GetGraphicsManager()
    {
        return _gfx;
    }
}
