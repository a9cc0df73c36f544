/*
 * Drives Direct3D 11 rendering through SharpDX for one window. It owns the immediate context, the
 * back-buffer render target and depth-stencil views, caches of pipeline state objects, and one
 * shared dynamic vertex buffer. Each state change reaches OnStateChanged or a constant hook, which
 * first flushes queued dynamic primitives and then either applies the state at once or sets a bit
 * in _dirty. Each draw call applies the dirty bits through UpdateDirtyStates before issuing
 * indexed draws in chunks. Drawing must sit between BeginDraw, which enters the window's context
 * lock, and EndDraw, which flushes and leaves it, while swap chain events rebuild the back-buffer
 * views.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Halfling.Async;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Performance;
using Halfling.Windows.D3D11;
using HalflingPlatformWDX.Properties;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace Halfling.Graphics.D3D11;
// ReSharper disable once InconsistentNaming
internal partial class D3D11GraphicsManager : GraphicsManager
{
    /// <summary>
    /// Bits for pipeline state that UpdateDirtyStates must re-apply before the next draw; All sets
    /// every bit, so a manager starting with All applies each of the five states on its first draw.
    /// </summary>
    [Flags]
    internal enum DirtyFlags : uint
    {
        ConstantBuffers = 1,
        PrimitiveType = 1 << 1,
        TextureData = 1 << 2,
        TextureSamplerStates = 1 << 3,
        DepthStencilState = 1 << 4,
        All = uint.MaxValue
    }
    /// <summary>
    /// Number of 16-bit indices in every index buffer built by GetIndexBuffer; 65535 indices at 2
    /// bytes each gives buffers of 131070 bytes.
    /// </summary>
    internal const int INDEX_BUFFER_COUNT = UInt16.MaxValue;

    /// <summary>
    /// View over the window's back buffer, used whenever RenderTarget is null; OnSwapChainResized
    /// creates it and OnSwapChainResizing disposes it.
    /// </summary>
    private RenderTargetView? _rtView;
    /// <summary>
    /// Depth-stencil texture with the back buffer's width, height and sample count, rebuilt on each
    /// swap chain resize.
    /// </summary>
    private Texture2D? _depthStencil;
    /// <summary>
    /// View over _depthStencil, bound with _rtView when drawing to the back buffer and cleared by
    /// Clear when depth or stencil is requested.
    /// </summary>
    internal DepthStencilView? _dsView;

    /// <summary>
    /// Blend states keyed by the target blend mode as a uint and the channel mask as a byte; each
    /// entry is also put in _toDispose so Dispose releases it.
    /// </summary>
    private readonly Dictionary<(uint, byte), BlendState> _blendStates = new();
    /// <summary>
    /// Depth-stencil states keyed by the 64-bit value packed in UpdateDepthStencilState from the
    /// stencil and depth modes.
    /// </summary>
    private readonly Dictionary<ulong, DepthStencilState> _depthStencilStates = new();

    /// <summary>
    /// 1x1 white texture bound in place of any texture constant set to null.
    /// </summary>
    private readonly Texture _whiteTex;
    /// <summary>
    /// Shader used by Clear to paint a quad when a plain full-target clear would reach outside the
    /// viewport or clipper.
    /// </summary>
    private readonly Shader _clearShader;

    /// <summary>
    /// Two rasterizer states that differ only in whether the scissor test is on; both are built in
    /// the constructor and released through _toDispose.
    /// </summary>
    private readonly RasterizerState _scissorDisabledRasterizerState;
    private readonly RasterizerState _scissorEnabledRasterizerState;
    
    /// <summary>
    /// Index buffers built on first use, one per primitive type, and kept for the manager's
    /// lifetime.
    /// </summary>
    private readonly Dictionary<PrimitiveInfo, Buffer> _indexBuffers = new();
    /// <summary>
    /// Sampler states indexed by [sample mode, U mode, V mode] as ints, with one entry for each
    /// combination built in the constructor.
    /// </summary>
    internal readonly Fast3DArray<SamplerState> _samplerStates;

    /// <summary>
    /// Capacity of the shared dynamic vertex buffer; FlushBufferedDynamicPrimitives discards and
    /// restarts it once the next primitive would not fit.
    /// </summary>
    private const int DYNAMIC_BUFFER_BYTES = 110592; // 144 * 768
    private readonly Buffer _dynamicVBuffer;
    /// <summary>
    /// CPU address of the mapped dynamic vertex buffer; the buffer stays mapped between flushes,
    /// and this is IntPtr.Zero only while it is briefly unmapped or after Dispose.
    /// </summary>
    private IntPtr _dynamicVBufferMapBasePtr = IntPtr.Zero;
    
    /// <summary>
    /// Bytes of the dynamic buffer already drawn since the last discard; used as the vertex buffer
    /// offset for the next batch of queued bytes.
    /// </summary>
    private int _dynamicBytesRendered;
    /// <summary>
    /// Bytes written after _dynamicBytesRendered that are waiting for the next flush to draw them;
    /// zero means a non-forced flush does nothing.
    /// </summary>
    private int _dynamicBytesQueued;

    /// <summary>
    /// True between BeginDraw and EndDraw; the constructor, OnSwapChainResized and Dispose set it
    /// briefly so their state calls can run outside a draw.
    /// </summary>
    private bool _canDraw;
    private bool _disposed;

    /// <summary>
    /// Resumed on every FrameEnded event, which lets GetEndOfFrameScreenShot continue after a frame
    /// is finished.
    /// </summary>
    private readonly AwaitResumer _endFrameResumer = new();
    /// <summary>
    /// Objects built by this manager and released in list order by Dispose: samplers, rasterizer
    /// states, the dynamic buffer, then blend and depth-stencil states as they are created.
    /// </summary>
    private readonly List<IDisposable> _toDispose = new();
    /// <summary>
    /// Used as a concurrent set of weak references (values are always null); Dispose disposes each
    /// target still alive.
    /// </summary>
    private readonly ConcurrentDictionary<WeakReference<IDisposable>, object?> _ownedDisposables = new();

    //PROPERTIES
    internal DeviceContext Context
    {
        // The device's immediate context; Dispose disposes it and sets it to null.
        get;
        private set;
    }

    internal D3D11Window Window
    {
        get;
    }

    internal Device Device
    {
        get;
    }
    /// <summary>
    /// Starts at All so the first draw applies every piece of pipeline state.
    /// </summary>
    internal DirtyFlags _dirty = DirtyFlags.All;
    /// <summary>
    /// Vertex layout set by the last SetPrimitiveType; FlushBufferedDynamicPrimitives reads its
    /// first primitive's sizes, so it must be set before any dynamic bytes are queued.
    /// </summary>
    private MultiPrimitiveInfo _curMpi = null!;
    /// <summary>
    /// Shader bound by SetShader; UpdateDirtyStates dereferences it, so a shader must be set before
    /// the first draw.
    /// </summary>
    private D3D11Shader? _curShader;

    // ReSharper disable once InconsistentlySynchronizedField
    public override bool CanRender => !Window.IsMinimized;

    public override TextureFactory Textures
    {
        get;
    }
    public override ShaderFactory Shaders
    {
        get;
    }
    public override FontFactory Fonts
    {
        get;
    }
    public override GraphicsCapabilities Capabilities
    {
        get;
    }

    /// <summary>
    /// Shared with the window: BeginDraw holds it for a whole draw, while screenshots and resize
    /// handlers take it briefly.
    /// </summary>
    internal LockObject ContextLock => Window.ContextLock;

    /// <summary>
    /// Resources are built against the window's device in order: back-buffer views, factories,
    /// white texture, clear shader, samplers, rasterizer states and the dynamic buffer, then the
    /// default shader and initial state are pushed to the context.
    /// </summary>
    public D3D11GraphicsManager(D3D11Window win) : base(win)
    {
        if (win is null)
        {
            throw new ArgumentNullException(nameof(win));
        }
        
        Window = win;
        
        Device = win.Device;
        Context = Device.ImmediateContext;
        Textures = new D3D11TextureFactory(this);
        Shaders = new D3D11ShaderFactory(this);
        Fonts = new Halfling.Graphics.Text.Win32.Win32FontFactory(this);
        // Texture size limits and the power-of-two rule both come from the device's feature level;
        // an unlisted level throws and stops construction.
        Capabilities = new GraphicsCapabilities(GetMaxTextureSize(Device), GetRequiresPow2Textures(Device));

        // Called directly so the back-buffer views exist for the current size before any resize
        // event fires.
        OnSwapChainResized();
        win.FrameBeginning += OnFrameBeginning;
        win.FrameEnded += OnFrameEnded;
        win.SwapChainResizing += OnSwapChainResizing;
        win.SwapChainResized += OnSwapChainResized;

        // Lets the state-setting calls below run as if inside a draw; reset to false at the end of
        // the constructor.
        _canDraw = true;

        // The 1x1 data holds one white RGBA pixel and is disposed when the using block ends, after
        // the texture has been created from it.
        using (TextureData whiteTexData = new TextureData(new IntVector2(1, 1), 1, TextureFormat.RGBA))
        {
            whiteTexData[0, 0, 0] = IntColor.White;
            _whiteTex = Textures.Create(whiteTexData);
            _whiteTex.DebugName = "_whiteTex";
        }
        // Compiled from an embedded resource with the entry points "vert" and "pix".
        _clearShader = Shaders.Create(Resources.ClearShader, "vert", "pix");
        _clearShader.DebugName = "_clearShader";

        // The table is sized from the enum member counts and indexed by casting each value to int,
        // so each enum's values must run from 0 to its count minus 1; with two sample modes and
        // two UV modes that is 2 × 2 × 2 = 8 sampler states.
        var sampleModes = (TextureSampleMode[])Enum.GetValues(typeof(TextureSampleMode));
        var uvModes = (TextureUVMode[])Enum.GetValues(typeof(TextureUVMode));
        _samplerStates = new Fast3DArray<SamplerState>(sampleModes.Length, uvModes.Length, uvModes.Length);
        foreach (var sampleMode in sampleModes)
        {
            foreach (var uMode in uvModes)
            {
                foreach (var vMode in uvModes)
                {
                    // GetSamplerStateDescription throws for any mode it does not map, which would
                    // stop construction.
                    GetSamplerStateDescription(sampleMode, uMode, vMode, out SamplerStateDescription desc);
                    var sampler = new SamplerState(Device, desc);
                    sampler.DebugName = $"{sampleMode} - U:{uMode} V:{vMode}";
                    _samplerStates[(int)sampleMode, (int)uMode, (int)vMode] = sampler;
                    _toDispose.Add(sampler);
                }
            }
        }

        {
            // One description is reused; the second state is made after switching only
            // IsScissorEnabled.
            var desc = RasterizerStateDescription.Default();
            desc.IsScissorEnabled = false;
            _scissorDisabledRasterizerState = new RasterizerState(Device, desc);
            _scissorDisabledRasterizerState.DebugName = nameof(_scissorDisabledRasterizerState);
            _toDispose.Add(_scissorDisabledRasterizerState);

            desc.IsScissorEnabled = true;
            _scissorEnabledRasterizerState = new RasterizerState(Device, desc);
            _scissorEnabledRasterizerState.DebugName = nameof(_scissorEnabledRasterizerState);
            _toDispose.Add(_scissorEnabledRasterizerState);
        }

        // Applies the initial Clipper; the dynamic buffer does not exist yet, but the flush inside
        // returns early because _dynamicBytesQueued is still 0.
        OnStateChanged(RenderStateProperty.Clipper);
        
        {
            // Dynamic usage with CPU write access lets the CPU fill the buffer through a mapped
            // pointer while the GPU draws from earlier parts.
            var desc = new BufferDescription()
            {
                BindFlags = BindFlags.VertexBuffer,
                CpuAccessFlags = CpuAccessFlags.Write,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = DYNAMIC_BUFFER_BYTES,
                Usage = ResourceUsage.Dynamic
            };
            _dynamicVBuffer = new Buffer(Device, desc);
            _dynamicVBuffer.DebugName = nameof(_dynamicVBuffer);
            _toDispose.Add(_dynamicVBuffer);
            // Mapped with WriteDiscard at once and left mapped; FlushBufferedDynamicPrimitives
            // unmaps and remaps it around each draw, and Dispose unmaps it.
            _dynamicVBufferMapBasePtr = Context.MapSubresource(_dynamicVBuffer, 0, MapMode.WriteDiscard, MapFlags.None).DataPointer;
            _dynamicBytesRendered = 0;
            _dynamicBytesQueued = 0;
        }
        
        InitDefaultShader(); //set everything to render with our default shader
        // Pushes the base class's current viewport, clipper and blend settings into the new
        // context.
        SetViewport(Viewport);
        SetScissorRect(Clipper);
        SetBlendState(TargetBlendMode, ChannelWriteMask);
        // From here on, drawing needs a BeginDraw call.
        _canDraw = false;
    }

    /// <summary>
    /// Runs Dispose(false), which only marks the manager disposed and releases no Direct3D objects.
    /// </summary>
    ~D3D11GraphicsManager()
    {
        Dispose(false);
    }

    /// <summary>
    /// With disposing true, releases user textures and shaders, owned disposables, the white
    /// texture and default shader, the cached state objects, the views and the context, then
    /// unsubscribes from the window; a second call does nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);

                _canDraw = true; //we still want to set things to null without the draw method complaining.
                // The white texture is skipped here because it is disposed on its own below.
                foreach (Texture tex in Textures)
                {
                    if (tex != _whiteTex)
                    {
                        tex.Dispose();
                    }
                }

                foreach (Shader shdr in Shaders)
                {
                    if (shdr != DefaultShader)
                    {
                        shdr.Dispose();
                    }
                }

                // References whose targets were already collected are skipped.
                foreach (var kvp in _ownedDisposables)
                {
                    if (kvp.Key.TryGetTarget(out var tar))
                    {
                        tar.Dispose();
                    }
                }

                _whiteTex.Dispose();
                DefaultShader.Dispose();
                // Must come before the _toDispose loop, which disposes the dynamic buffer itself.
                Context.UnmapSubresource(_dynamicVBuffer, 0); //in case we need to delete it without the draw pipeline getting a chance to do it.
                _dynamicVBufferMapBasePtr = IntPtr.Zero;
                _dynamicBytesQueued = 0;
                _dynamicBytesRendered = 0;

                for (var i = 0; i < _toDispose.Count; i++)
                {
                    _toDispose[i].Dispose();
                }

                _toDispose.Clear();

                _rtView?.Dispose();
                _rtView = null;
                _depthStencil?.Dispose();
                _depthStencil = null;
                _dsView?.Dispose();
                _dsView = null;
                Context.Dispose();
                Context = null!;

                // Unsubscribing keeps the window's events from calling into a disposed manager.
                Window.FrameBeginning -= OnFrameBeginning;
                Window.FrameEnded -= OnFrameEnded;
                Window.SwapChainResizing -= OnSwapChainResizing;
                Window.SwapChainResized -= OnSwapChainResized;

                _canDraw = false;
                    
            }
            // Set on both paths, so neither the finalizer nor a repeated Dispose releases anything
            // twice.
            _disposed = true;
        }
    }

    //METHODS:
    /// <inheritdoc />
    public override DrawEnder BeginDraw()
    {
        // The lock stays held until EndDraw; since Monitor locks belong to a thread, EndDraw must
        // run on the same thread that called BeginDraw.
        Monitor.Enter(ContextLock);
        _canDraw = true;
        return _drawEnder;
    }

    /// <inheritdoc />
    public override void EndDraw()
    {
        // Queued dynamic primitives are drawn before the lock is released; the flush remaps the
        // buffer, so it stays mapped between draws.
        FlushBufferedDynamicPrimitives(false);
        _canDraw = false;
        Monitor.Exit(ContextLock);
    }

    /// <inheritdoc />
    public override void Draw<T>(GraphicsArray<T> array, int start, int count)
    {
        // Zero primitives return before any state or binding changes.
        if (count == 0)
        {
            return;
        }

        // Each type combination has a single MultiPrimitiveInfo instance, so a reference
        // comparison with _curMpi is enough to detect a change of vertex layout.
        PrimitiveInfo primInfo = PrimitiveInfos<T>.Info;
        MultiPrimitiveInfo mpi = MultiPrimitiveInfo.Instances<T>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        // Must run before UpdateDirtyStates: the flush draws queued bytes with _curMpi's stride
        // and layout, and SetPrimitiveType would replace them.
        FlushBufferedDynamicPrimitives(false);

        if (_dirty != 0)
        {
            UpdateDirtyStates(mpi);
        }

        D3D11BaseGraphicsArray<T> d3dArray = (D3D11BaseGraphicsArray<T>)array;
        d3dArray.UpdateDirtyData();
        // Slot 0 gets the array's buffer with its vertex stride and no offset; the starting
        // primitive is chosen by the base vertex below instead.
        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray._vertices, primInfo.VertexByteSize, 0));
        // The index buffer holds only IndexBufferPrimitives primitives, so larger counts are drawn
        // in chunks, each shifted by its base vertex. For example, with 4 vertices and 6 indices
        // per primitive and 10000 primitives per index buffer, 25000 primitives from 0 draw 60000
        // indices at base vertex 0, then 40000, then 30000 indices at base vertex 80000.
        do
        {
            int subCount = Mathx.Min(count, primInfo.IndexBufferPrimitives);
            Context.DrawIndexed(primInfo.TotalIndexCount * subCount, 0, start * primInfo.TotalVertexCount);
            start += subCount;
            count -= subCount;
        } while (count > 0);

        // Leaves slot 0 unbound after the draw, so the input assembler no longer refers to the
        // array's buffer.
        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null!, 0, 0));
    }

    /// <inheritdoc />
    public override void DrawInterleaved<T1, T2>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, int start, int count)
    {
        if (count == 0)
        {
            return;
        }

        // Each array is bound to its own slot, but the chunk size, index count and base vertex
        // come only from the first array's info; the same base vertex applies to every slot, so
        // vertex i of each array is read together.
        PrimitiveInfo primInfo1 = PrimitiveInfos<T1>.Info;
        PrimitiveInfo primInfo2 = PrimitiveInfos<T2>.Info;
        // A distinct shared instance exists for each ordered pair of types, so the input layout is
        // chosen for this exact combination.
        MultiPrimitiveInfo mpi = MultiPrimitiveInfo.Instances<T1, T2>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        // Flushes before the layout may change, as in the single-array draw.
        FlushBufferedDynamicPrimitives(false);

        if (_dirty != 0)
        {
            UpdateDirtyStates(mpi);
        }


        D3D11BaseGraphicsArray<T1> d3dArray1 = (D3D11BaseGraphicsArray<T1>)(object)array1;
        D3D11BaseGraphicsArray<T2> d3dArray2 = (D3D11BaseGraphicsArray<T2>)(object)array2;
        d3dArray1.UpdateDirtyData();
        d3dArray2.UpdateDirtyData();

        // Slot numbers follow argument order, which the input layout for this combination must
        // match.
        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
        
        do
        {
            // Chunking uses the first array's limits only, as noted above.
            int subCount = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
            Context.DrawIndexed(primInfo1.TotalIndexCount * subCount, 0, start * primInfo1.TotalVertexCount);
            start += subCount;
            count -= subCount;
        } while (count > 0);

        // Both slots are cleared so neither array's buffer stays bound.
        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null!, 0, 0));
    }

    /// <inheritdoc />
    public override void DrawInterleaved<T1, T2, T3>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, int start, int count)
    {
        if (count == 0)
        {
            return;
        }

        PrimitiveInfo primInfo1 = PrimitiveInfos<T1>.Info;
        PrimitiveInfo primInfo2 = PrimitiveInfos<T2>.Info;
        PrimitiveInfo primInfo3 = PrimitiveInfos<T3>.Info;
        // Same flow as the two-array overload, over slots 0 to 2.
        var mpi = MultiPrimitiveInfo.Instances<T1, T2, T3>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        FlushBufferedDynamicPrimitives(false);

        if (_dirty != 0)
        {
            UpdateDirtyStates(mpi);
        }


        D3D11BaseGraphicsArray<T1> d3dArray1 = (D3D11BaseGraphicsArray<T1>)(object)array1;
        D3D11BaseGraphicsArray<T2> d3dArray2 = (D3D11BaseGraphicsArray<T2>)(object)array2;
        D3D11BaseGraphicsArray<T3> d3dArray3 = (D3D11BaseGraphicsArray<T3>)(object)array3;
        d3dArray1.UpdateDirtyData();
        d3dArray2.UpdateDirtyData();
        d3dArray3.UpdateDirtyData();

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));

        do
        {
            int subCount = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
            Context.DrawIndexed(primInfo1.TotalIndexCount * subCount, 0, start * primInfo1.TotalVertexCount);
            start += subCount;
            count -= subCount;
        } while (count > 0);

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null!, 0, 0));
    }

    /// <inheritdoc />
    public override void DrawInterleaved<T1, T2, T3, T4>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, int start, int count)
    {
        if (count == 0)
        {
            return;
        }

        PrimitiveInfo primInfo1 = PrimitiveInfos<T1>.Info;
        PrimitiveInfo primInfo2 = PrimitiveInfos<T2>.Info;
        PrimitiveInfo primInfo3 = PrimitiveInfos<T3>.Info;
        PrimitiveInfo primInfo4 = PrimitiveInfos<T4>.Info;
        // Same flow as the two-array overload, over slots 0 to 3.
        var mpi = MultiPrimitiveInfo.Instances<T1, T2, T3, T4>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        FlushBufferedDynamicPrimitives(false);

        if (_dirty != 0)
        {
            UpdateDirtyStates(mpi);
        }

        D3D11BaseGraphicsArray<T1> d3dArray1 = (D3D11BaseGraphicsArray<T1>)(object)array1;
        D3D11BaseGraphicsArray<T2> d3dArray2 = (D3D11BaseGraphicsArray<T2>)(object)array2;
        D3D11BaseGraphicsArray<T3> d3dArray3 = (D3D11BaseGraphicsArray<T3>)(object)array3;
        D3D11BaseGraphicsArray<T4> d3dArray4 = (D3D11BaseGraphicsArray<T4>)(object)array4;
        d3dArray1.UpdateDirtyData();
        d3dArray2.UpdateDirtyData();
        d3dArray3.UpdateDirtyData();
        d3dArray4.UpdateDirtyData();

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));

        do
        {
            int subCount = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
            Context.DrawIndexed(primInfo1.TotalIndexCount * subCount, 0, start * primInfo1.TotalVertexCount);
            start += subCount;
            count -= subCount;
        } while (count > 0);

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null!, 0, 0));
    }

    /// <inheritdoc />
    public override void DrawInterleaved<T1, T2, T3, T4, T5>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, int start, int count)
    {
        if (count == 0)
        {
            return;
        }

        PrimitiveInfo primInfo1 = PrimitiveInfos<T1>.Info;
        PrimitiveInfo primInfo2 = PrimitiveInfos<T2>.Info;
        PrimitiveInfo primInfo3 = PrimitiveInfos<T3>.Info;
        PrimitiveInfo primInfo4 = PrimitiveInfos<T4>.Info;
        PrimitiveInfo primInfo5 = PrimitiveInfos<T5>.Info;
        // Same flow as the two-array overload, over slots 0 to 4.
        var mpi = MultiPrimitiveInfo.Instances<T1, T2, T3, T4, T5>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        FlushBufferedDynamicPrimitives(false);

        if (_dirty != 0)
        {
            UpdateDirtyStates(mpi);
        }

        D3D11BaseGraphicsArray<T1> d3dArray1 = (D3D11BaseGraphicsArray<T1>)(object)array1;
        D3D11BaseGraphicsArray<T2> d3dArray2 = (D3D11BaseGraphicsArray<T2>)(object)array2;
        D3D11BaseGraphicsArray<T3> d3dArray3 = (D3D11BaseGraphicsArray<T3>)(object)array3;
        D3D11BaseGraphicsArray<T4> d3dArray4 = (D3D11BaseGraphicsArray<T4>)(object)array4;
        D3D11BaseGraphicsArray<T5> d3dArray5 = (D3D11BaseGraphicsArray<T5>)(object)array5;
        d3dArray1.UpdateDirtyData();
        d3dArray2.UpdateDirtyData();
        d3dArray3.UpdateDirtyData();
        d3dArray4.UpdateDirtyData();
        d3dArray5.UpdateDirtyData();

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(d3dArray5._vertices, primInfo5.VertexByteSize, 0));

        do
        {
            int subCount = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
            Context.DrawIndexed(primInfo1.TotalIndexCount * subCount, 0, start * primInfo1.TotalVertexCount);
            start += subCount;
            count -= subCount;
        } while (count > 0);

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(null!, 0, 0));
    }

    /// <inheritdoc />
    public override void DrawInterleaved<T1, T2, T3, T4, T5, T6>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, int start, int count)
    {
        if (count == 0)
        {
            return;
        }

        PrimitiveInfo primInfo1 = PrimitiveInfos<T1>.Info;
        PrimitiveInfo primInfo2 = PrimitiveInfos<T2>.Info;
        PrimitiveInfo primInfo3 = PrimitiveInfos<T3>.Info;
        PrimitiveInfo primInfo4 = PrimitiveInfos<T4>.Info;
        PrimitiveInfo primInfo5 = PrimitiveInfos<T5>.Info;
        PrimitiveInfo primInfo6 = PrimitiveInfos<T6>.Info;
        // Same flow as the two-array overload, over slots 0 to 5.
        var mpi = MultiPrimitiveInfo.Instances<T1, T2, T3, T4, T5, T6>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        FlushBufferedDynamicPrimitives(false);

        if (_dirty != 0)
        {
            UpdateDirtyStates(mpi);
        }

        D3D11BaseGraphicsArray<T1> d3dArray1 = (D3D11BaseGraphicsArray<T1>)(object)array1;
        D3D11BaseGraphicsArray<T2> d3dArray2 = (D3D11BaseGraphicsArray<T2>)(object)array2;
        D3D11BaseGraphicsArray<T3> d3dArray3 = (D3D11BaseGraphicsArray<T3>)(object)array3;
        D3D11BaseGraphicsArray<T4> d3dArray4 = (D3D11BaseGraphicsArray<T4>)(object)array4;
        D3D11BaseGraphicsArray<T5> d3dArray5 = (D3D11BaseGraphicsArray<T5>)(object)array5;
        D3D11BaseGraphicsArray<T6> d3dArray6 = (D3D11BaseGraphicsArray<T6>)(object)array6;
        d3dArray1.UpdateDirtyData();
        d3dArray2.UpdateDirtyData();
        d3dArray3.UpdateDirtyData();
        d3dArray4.UpdateDirtyData();
        d3dArray5.UpdateDirtyData();
        d3dArray6.UpdateDirtyData();

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(d3dArray5._vertices, primInfo5.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(d3dArray6._vertices, primInfo6.VertexByteSize, 0));

        do
        {
            int subCount = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
            Context.DrawIndexed(primInfo1.TotalIndexCount * subCount, 0, start * primInfo1.TotalVertexCount);
            start += subCount;
            count -= subCount;
        } while (count > 0);

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(null!, 0, 0));
    }

    /// <inheritdoc />
    public override void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, GraphicsArray<T7> array7, int start, int count)
    {
        if (count == 0)
        {
            return;
        }

        PrimitiveInfo primInfo1 = PrimitiveInfos<T1>.Info;
        PrimitiveInfo primInfo2 = PrimitiveInfos<T2>.Info;
        PrimitiveInfo primInfo3 = PrimitiveInfos<T3>.Info;
        PrimitiveInfo primInfo4 = PrimitiveInfos<T4>.Info;
        PrimitiveInfo primInfo5 = PrimitiveInfos<T5>.Info;
        PrimitiveInfo primInfo6 = PrimitiveInfos<T6>.Info;
        PrimitiveInfo primInfo7 = PrimitiveInfos<T7>.Info;
        // Same flow as the two-array overload, over slots 0 to 6.
        var mpi = MultiPrimitiveInfo.Instances<T1, T2, T3, T4, T5, T6, T7>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        FlushBufferedDynamicPrimitives(false);

        if (_dirty != 0)
        {
            UpdateDirtyStates(mpi);
        }

        D3D11BaseGraphicsArray<T1> d3dArray1 = (D3D11BaseGraphicsArray<T1>)(object)array1;
        D3D11BaseGraphicsArray<T2> d3dArray2 = (D3D11BaseGraphicsArray<T2>)(object)array2;
        D3D11BaseGraphicsArray<T3> d3dArray3 = (D3D11BaseGraphicsArray<T3>)(object)array3;
        D3D11BaseGraphicsArray<T4> d3dArray4 = (D3D11BaseGraphicsArray<T4>)(object)array4;
        D3D11BaseGraphicsArray<T5> d3dArray5 = (D3D11BaseGraphicsArray<T5>)(object)array5;
        D3D11BaseGraphicsArray<T6> d3dArray6 = (D3D11BaseGraphicsArray<T6>)(object)array6;
        D3D11BaseGraphicsArray<T7> d3dArray7 = (D3D11BaseGraphicsArray<T7>)(object)array7;
        d3dArray1.UpdateDirtyData();
        d3dArray2.UpdateDirtyData();
        d3dArray3.UpdateDirtyData();
        d3dArray4.UpdateDirtyData();
        d3dArray5.UpdateDirtyData();
        d3dArray6.UpdateDirtyData();
        d3dArray7.UpdateDirtyData();

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(d3dArray5._vertices, primInfo5.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(d3dArray6._vertices, primInfo6.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(6, new VertexBufferBinding(d3dArray7._vertices, primInfo7.VertexByteSize, 0));

        do
        {
            int subCount = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
            Context.DrawIndexed(primInfo1.TotalIndexCount * subCount, 0, start * primInfo1.TotalVertexCount);
            start += subCount;
            count -= subCount;
        } while (count > 0);

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(6, new VertexBufferBinding(null!, 0, 0));
    }


    /// <inheritdoc />
    public override void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7, T8>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, GraphicsArray<T7> array7, GraphicsArray<T8> array8, int start, int count)
    {
        if (count == 0)
        {
            return;
        }

        PrimitiveInfo primInfo1 = PrimitiveInfos<T1>.Info;
        PrimitiveInfo primInfo2 = PrimitiveInfos<T2>.Info;
        PrimitiveInfo primInfo3 = PrimitiveInfos<T3>.Info;
        PrimitiveInfo primInfo4 = PrimitiveInfos<T4>.Info;
        PrimitiveInfo primInfo5 = PrimitiveInfos<T5>.Info;
        PrimitiveInfo primInfo6 = PrimitiveInfos<T6>.Info;
        PrimitiveInfo primInfo7 = PrimitiveInfos<T7>.Info;
        PrimitiveInfo primInfo8 = PrimitiveInfos<T8>.Info;
        // Same flow as the two-array overload, over slots 0 to 7.
        var mpi = MultiPrimitiveInfo.Instances<T1, T2, T3, T4, T5, T6, T7, T8>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        FlushBufferedDynamicPrimitives(false);

        if (_dirty != 0)
        {
            UpdateDirtyStates(mpi);
        }

        D3D11BaseGraphicsArray<T1> d3dArray1 = (D3D11BaseGraphicsArray<T1>)(object)array1;
        D3D11BaseGraphicsArray<T2> d3dArray2 = (D3D11BaseGraphicsArray<T2>)(object)array2;
        D3D11BaseGraphicsArray<T3> d3dArray3 = (D3D11BaseGraphicsArray<T3>)(object)array3;
        D3D11BaseGraphicsArray<T4> d3dArray4 = (D3D11BaseGraphicsArray<T4>)(object)array4;
        D3D11BaseGraphicsArray<T5> d3dArray5 = (D3D11BaseGraphicsArray<T5>)(object)array5;
        D3D11BaseGraphicsArray<T6> d3dArray6 = (D3D11BaseGraphicsArray<T6>)(object)array6;
        D3D11BaseGraphicsArray<T7> d3dArray7 = (D3D11BaseGraphicsArray<T7>)(object)array7;
        D3D11BaseGraphicsArray<T8> d3dArray8 = (D3D11BaseGraphicsArray<T8>)(object)array8;
        d3dArray1.UpdateDirtyData();
        d3dArray2.UpdateDirtyData();
        d3dArray3.UpdateDirtyData();
        d3dArray4.UpdateDirtyData();
        d3dArray5.UpdateDirtyData();
        d3dArray6.UpdateDirtyData();
        d3dArray7.UpdateDirtyData();
        d3dArray8.UpdateDirtyData();

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(d3dArray5._vertices, primInfo5.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(d3dArray6._vertices, primInfo6.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(6, new VertexBufferBinding(d3dArray7._vertices, primInfo7.VertexByteSize, 0));
        Context.InputAssembler.SetVertexBuffers(7, new VertexBufferBinding(d3dArray8._vertices, primInfo8.VertexByteSize, 0));

        do
        {
            int subCount = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
            Context.DrawIndexed(primInfo1.TotalIndexCount * subCount, 0, start * primInfo1.TotalVertexCount);
            start += subCount;
            count -= subCount;
        } while (count > 0);

        Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(6, new VertexBufferBinding(null!, 0, 0));
        Context.InputAssembler.SetVertexBuffers(7, new VertexBufferBinding(null!, 0, 0));
    }
    /// <inheritdoc />
    public override void Clear(Color? color, float? depth, byte? stencil)
    {
        // Queued primitives are drawn first, so the clear cannot erase something that was
        // submitted before it.
        FlushBufferedDynamicPrimitives(false);

        RenderTargetView rtView;
        DepthStencilView? dsView;
        // A null RenderTarget means the back buffer, whose views are held by this manager.
        var d3DRt = (D3D11RenderTarget?)RenderTarget;
        if (d3DRt is not null)
        {
            rtView = d3DRt.RenderTargetView;
            dsView = d3DRt.DepthStencilView;
        }
        else
        {
            rtView = _rtView!;
            dsView = _dsView;
        }

        // The clear calls affect the whole view, so they are used only when neither the viewport
        // nor the clipper (null meaning no limit) cuts into the full render size; otherwise a quad
        // is drawn, which only touches the visible area.
        IntRect clientRect = new IntRect(IntVector2.Zero, CurrentRenderSize);
        if ((Viewport is null || Viewport.Value.Contains(clientRect)) &&
            (Clipper is null || Clipper.Value.Contains(clientRect)))
        {
            //unfortunately the ClearState flags in SharpDX do not actually clear the corresponding render target when active.
            if (color is not null)
            {
                Context.ClearRenderTargetView(rtView, color.Value.ToRawColor4());
            }

            if (dsView is not null && (depth is not null || stencil is not null))
            {
                // Only the parts that were given are cleared; the 0 passed for a missing depth or
                // stencil has no effect because its flag is not set.
                DepthStencilClearFlags clearFlags = 0;
                if (depth is not null)
                {
                    clearFlags |= DepthStencilClearFlags.Depth;
                }

                if (stencil is not null)
                {
                    clearFlags |= DepthStencilClearFlags.Stencil;
                }

                Context.ClearDepthStencilView(dsView, clearFlags, depth ?? 0, stencil ?? 0);
            }
        }
        else if(color is not null || depth is not null || stencil is not null)
        {
            // Every render state the quad needs is saved here and restored after the draw, so the
            // caller's settings survive the clear.
            var oldShader = Shader;
            var oldTransform = Transform;
            var oldTbm = TargetBlendMode;
            var oldDbm = DepthBufferMode;
            var oldSbm = StencilBufferMode;
            var oldChannelMask = ChannelWriteMask;
            Shader = _clearShader;
            // The quad spans −1 to 1 on both axes and is drawn with YFlip as the transform and a
            // replacing, non-blending mode.
            Transform = Matrix.YFlip;
            TargetBlendMode = TargetBlendMode.ReplaceNoBlend;
            DepthBufferMode = new DepthBufferMode(false, depth is not null);
            // The stencil write mask is 0xFF only when a stencil value was requested, so a clear of
            // only color or depth leaves the stencil buffer as it is.
            StencilBufferMode = new StencilBufferMode(0, stencil is not null ? (byte)0xFF : (byte)0, stencil ?? 0, StencilComparison.Always, StencilModification.Replace);
            // With no color requested no channel is written, so only depth and stencil can change.
            ChannelWriteMask = color is null ? ChannelMask.None : ChannelMask.All;
            Quad drawData = new Quad(new Rect(-1, -1, 2, 2), color ?? Color.Zero);
            // The quad's depth is the requested clear depth, so depth writes store that value.
            drawData.SetZ(depth ?? 0);
            Draw(ref drawData);
            Shader = oldShader;
            Transform = oldTransform;
            TargetBlendMode = oldTbm;
            DepthBufferMode = oldDbm;
            StencilBufferMode = oldSbm;
            ChannelWriteMask = oldChannelMask;
        }
    }

    /// <inheritdoc />
    public override RenderTarget CreateRenderTarget(IntVector2 size, bool depthStencil = false, int mipLevels = 1)
    {
        // mipLevels 0 selects the full chain for the size; any count above that maximum throws.
        int maxMipLevels = TextureData.CalculateMaxMipmapLevels(size);
        if (mipLevels > maxMipLevels)
        {
            throw new ArgumentOutOfRangeException(nameof(mipLevels), "mipLevels is greater than the maximum number of mipmap levels for the given pixel size.");
        }
        if (mipLevels == 0)
        {
            mipLevels = maxMipLevels;
        }
        return new D3D11RenderTarget(this, size, depthStencil, mipLevels);
    }

    /// <inheritdoc />
    public override GraphicsArray<T> CreateGraphicsArray<T>(int size, PerformanceMode perfMode)
    {
        // Without initial data an Immutable array could never hold content, so it is rejected; the
        // other modes start empty at the given size.
        switch (perfMode)
        {
            case PerformanceMode.Immutable:
                throw new ArgumentException($"Cannot specify {nameof(PerformanceMode.Immutable)} without also providing initial data.", nameof(perfMode));
            case PerformanceMode.Static:
                return new D3D11StaticGraphicsArray<T>(this, size, null);
            case PerformanceMode.Dynamic:
                return new D3D11DynamicGraphicsArray<T>(this, size, null);
            case PerformanceMode.DynamicStreaming:
                return new D3D11DynamicStreamingGraphicsArray<T>(this, size, null);
            default:
                throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode));
        }
    }

    /// <inheritdoc />
    public override GraphicsArray<T> CreateGraphicsArray<T>(T[] initData, PerformanceMode perfMode)
    {
        // Undefined values are rejected before the switch; Immutable alone requires non-null data,
        // and the other modes treat null data as size 0.
        if (!Enum.IsDefined(typeof(PerformanceMode), perfMode))
        {
            throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode));
        }
        switch (perfMode)
        {
            case PerformanceMode.Immutable:
                if(initData == null)
                {
                    throw new ArgumentException($"Cannot specify {nameof(PerformanceMode.Immutable)} without also providing initial data.", nameof(perfMode));
                }
                return new D3D11ImmutableGraphicsArray<T>(this, initData);
            case PerformanceMode.Static:
                return new D3D11StaticGraphicsArray<T>(this, initData?.Length ?? 0, initData);
            case PerformanceMode.Dynamic:
                return new D3D11DynamicGraphicsArray<T>(this, initData?.Length ?? 0, initData);
            case PerformanceMode.DynamicStreaming:
                return new D3D11DynamicStreamingGraphicsArray<T>(this, initData?.Length ?? 0, initData);
            default:
                throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode));
        }
    }

    /// <inheritdoc />
    public override TextureData GetLastFrameScreenShot()
    {
        // In full screen the display output's surface is copied into a CPU-readable staging
        // texture; in a window the client area is captured from the screen through GDI.
        if (Window.SwapChain.IsFullScreen)
        {
            Texture2DDescription texDesc = Window.BackBuffer.Description;
            // Staging usage with CPU read access and a single sample is what lets the texture be
            // mapped for reading.
            Texture2DDescription desc = new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                Format = Format.B8G8R8A8_UNorm,
                Width = texDesc.Width,
                Height = texDesc.Height,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging
            };
            // The context lock keeps the map and unmap from interleaving with drawing on another
            // thread.
            lock (ContextLock)
            {
                using (Texture2D tex = new Texture2D(Device, desc))
                using (var surf = tex.QueryInterface<Surface>())
                using (var output = Window.SwapChain.ContainingOutput)
                {
                    output.CopyDisplaySurfaceTo(surf);
                    var box = Context.MapSubresource(tex, 0, MapMode.Read, MapFlags.None);
                    var ret = new TextureData(texDesc.Width, texDesc.Height, 1, TextureFormat.RGBA);
                    ret.GetMipLevelData(0, out IntPtr ptr, out _, out _, out int rowPitch);
                    // Rows are copied one by one with both pitches, because a mapped row can be
                    // longer than the image width in bytes.
                    TextureData.CopyRect(box.DataPointer, box.RowPitch, new IntRect(0, 0, texDesc.Width, texDesc.Height), ptr, rowPitch, IntVector2.Zero);
                    Context.UnmapSubresource(tex, 0);
                    return ret;
                }
            }
        }
        else
        {
            // The client area's top-left corner is converted to screen coordinates so the capture
            // covers only the window's client region.
            var rect = new System.Drawing.Rectangle()
            {
                Location = Window.Form.PointToScreen(System.Drawing.Point.Empty),
                Size = Window.Form.ClientSize
            };
            
            using var bm = new System.Drawing.Bitmap(rect.Width, rect.Height);
            using var gfx = System.Drawing.Graphics.FromImage(bm);
            
            gfx.CopyFromScreen(new System.Drawing.Point(rect.Left, rect.Top), System.Drawing.Point.Empty, rect.Size);
            // Regions covered by other windows are painted red, so the result marks them instead
            // of showing whatever lies on top.
            var occludedRects = Window.GetOccludedRects();
            foreach (var occluded in occludedRects)
            {
                gfx.FillRectangle(System.Drawing.Brushes.Red, (System.Drawing.Rectangle)occluded);
            }
            // The bitmap is locked read-only and copied row by row using its stride.
            using var bitmapLock = BitmapLock.LockBitmap(bm, System.Drawing.Imaging.ImageLockMode.ReadOnly);
            var ret = new TextureData(bm.Width, bm.Height, 1, TextureFormat.RGBA);
            ret.GetMipLevelData(0, out var ptr, out _, out _, out var rowPitch);
            TextureData.CopyRect(bitmapLock.Pointer, bitmapLock.Stride, new IntRect(0, 0, bm.Width, bm.Height), ptr, rowPitch, IntVector2.Zero);
            return ret;
        }
    }

    /// <inheritdoc />
    public override async Task<TextureData> GetEndOfFrameScreenShot()
    {
        // Waits for the next FrameEnded event, then copies the finished back buffer into a staging
        // texture under the context lock.
        await _endFrameResumer.UntilResumed();
        Texture2DDescription texDesc = Window.BackBuffer.Description;
        Texture2DDescription desc = new Texture2DDescription()
        {
            ArraySize = 1,
            BindFlags = BindFlags.None,
            CpuAccessFlags = CpuAccessFlags.Read,
            Format = Format.B8G8R8A8_UNorm,
            Width = texDesc.Width,
            Height = texDesc.Height,
            MipLevels = 1,
            OptionFlags = ResourceOptionFlags.None,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging
        };

        lock (ContextLock)
        {
            using (Texture2D tex = new Texture2D(Device, desc))
            {
                // The whole back buffer is copied into the staging texture before it is mapped for
                // reading.
                Context.CopyResource(Window.BackBuffer, tex);
                var box = Context.MapSubresource(tex, 0, MapMode.Read, MapFlags.None);
                var ret = new TextureData(texDesc.Width, texDesc.Height, 1, TextureFormat.RGBA);
                ret.GetMipLevelData(0, out IntPtr ptr, out _, out _, out int rowPitch);
                TextureData.CopyRect(box.DataPointer, box.RowPitch, new IntRect(0, 0, texDesc.Width, texDesc.Height), ptr, rowPitch, IntVector2.Zero);
                Context.UnmapSubresource(tex, 0);
                return ret;
            }
        }
    }

    /// <inheritdoc />
    public override void CopyBackBufferTo(RenderTarget target, IntRect sourceRect, IntVector2 destLoc, bool copyRgba = true, bool copyDepthStencil = false)
    {
        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }
        var d3DTarget = (D3D11RenderTarget)target;
        FlushBufferedDynamicPrimitives(false);

        // A source rectangle equal to the whole window gives a null region, which copies the
        // entire subresource.
        ResourceRegion? region = (sourceRect.X != 0 || sourceRect.Y != 0 || sourceRect.Width != Window.Size.X || sourceRect.Height != Window.Size.Y)
            ? sourceRect.ToResourceRegion()
            : null;

        if (copyRgba)
        {
            Context.CopySubresourceRegion(Window.BackBuffer, 0, region, d3DTarget.RgbaTexture, 0, destLoc.X, destLoc.Y, 0);
        }
        if (copyDepthStencil)
        {
            // Asking for depth and stencil on a target without a depth-stencil buffer throws.
            Texture2D? depthTex = d3DTarget.DepthStencilTexture;
            if (depthTex is null)
            {
                throw new InvalidOperationException($"{nameof(copyDepthStencil)} was true but the destination render target does not have a depth+stencil buffer.");
            }
            // Direct3D 11 copies depth and stencil only as a whole subresource to the origin, and
            // skips any other copy without an error.
            if (region is not null || destLoc != IntVector2.Zero)
            {
                throw new NotSupportedException("Depth+stencil can only be copied as the whole back buffer, to the top left of the destination.");
            }
            // Reached only with a null region and a zero destination, so the whole back-buffer
            // depth-stencil is copied to the target's origin.
            Context.CopySubresourceRegion(_depthStencil, 0, region, depthTex, 0, destLoc.X, destLoc.Y, 0);
        }
    }


    /// <inheritdoc />
    public override string GetDebugText()
    {
        // Reports only the manager's type name, followed by a newline.
        StringBuilder sb = new StringBuilder("");

        sb.Append($"{GetType().Name}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Maximum 2D texture size for each feature level; any level not listed throws.
    /// </summary>
    private static IntVector2 GetMaxTextureSize(Device dev)
    {
        return dev.FeatureLevel switch
        {
            FeatureLevel.Level_9_1 => new IntVector2(2048, 2048),
            FeatureLevel.Level_9_2 => new IntVector2(2048, 2048),
            FeatureLevel.Level_9_3 => new IntVector2(4096, 4096),
            FeatureLevel.Level_10_0 => new IntVector2(8192, 8192),
            FeatureLevel.Level_10_1 => new IntVector2(8192, 8192),
            FeatureLevel.Level_11_0 => new IntVector2(16384, 16384),
            FeatureLevel.Level_11_1 => new IntVector2(16384, 16384),
            FeatureLevel.Level_12_0 => new IntVector2(16384, 16384),
            FeatureLevel.Level_12_1 => new IntVector2(16384, 16384),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Only the 9_x feature levels report that textures need power-of-two sizes; unlisted levels
    /// throw.
    /// </summary>
    private static bool GetRequiresPow2Textures(Device dev)
    {
        return dev.FeatureLevel switch
        {
            FeatureLevel.Level_9_1 => true,
            FeatureLevel.Level_9_2 => true,
            FeatureLevel.Level_9_3 => true,
            FeatureLevel.Level_10_0 => false,
            FeatureLevel.Level_10_1 => false,
            FeatureLevel.Level_11_0 => false,
            FeatureLevel.Level_11_1 => false,
            FeatureLevel.Level_12_0 => false,
            FeatureLevel.Level_12_1 => false,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    //event handlers:
    private void OnFrameBeginning()
    {
    }

    /// <summary>
    /// Releases any GetEndOfFrameScreenShot call waiting for the frame to finish.
    /// </summary>
    private void OnFrameEnded()
    {
        _endFrameResumer.Resume();
    }

    /// <summary>
    /// Views referring to the back buffer must be released before the swap chain resizes its
    /// buffers; they are unbound from the context only when drawing to the back buffer, so a bound
    /// user render target stays in place.
    /// </summary>
    private void OnSwapChainResizing()
    {
        if (RenderTarget is null)
        {
            lock (ContextLock)
            {
                //clear the rendertargets
                Context.OutputMerger.SetRenderTargets(null!, (RenderTargetView)null!);
            }
        }

        _rtView?.Dispose();
        _rtView = null;
        _dsView?.Dispose();
        _dsView = null;
        _depthStencil?.Dispose();
        _depthStencil = null;
    }

    /// <summary>
    /// Rebuilds the back-buffer view and a depth-stencil texture of the new size, then binds them
    /// only if no user render target is active.
    /// </summary>
    private void OnSwapChainResized()
    {
        lock (ContextLock)
        {
            //recreate our render target view so we can run with the (possibly) new resolution.
            var backBufferDesc = Window.BackBuffer.Description;
            int width = backBufferDesc.Width;
            int height = backBufferDesc.Height;
            _rtView = new RenderTargetView(Device, Window.BackBuffer);
            var depthDesc = new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = SharpDX.DXGI.Format.D24_UNorm_S8_UInt,
                Width = width, Height = height,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription()
                {
                    Count = (int)Window.AntialiasMode,
                    Quality = Device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, (int)Window.AntialiasMode) - 1
                },
                Usage = ResourceUsage.Default
            };
            _depthStencil = new Texture2D(Device, depthDesc);
            _dsView = new DepthStencilView(Device, _depthStencil);
            if (RenderTarget is null)
            {
                Context.OutputMerger.SetRenderTargets(_dsView, _rtView);
            }

            // SetViewport runs with _canDraw set briefly, so the new size can be applied outside a
            // draw.
            _canDraw = true;
            SetViewport(Viewport);
            _canDraw = false;
        }
    }

    /// <summary>
    /// Draws queued dynamic bytes and then remaps the buffer. For example, 432 queued bytes with
    /// 144-byte primitives and 6 indices each give 3 primitives and 18 indices, read from offset
    /// _dynamicBytesRendered with index start and base vertex 0. The buffer is discarded when
    /// forced or when one more primitive would pass the capacity: rendered 110448 + 144 = 110592
    /// still fits with NoOverwrite, but once rendered reaches 110592 the next remap discards and
    /// resets the offset.
    /// </summary>
    internal void FlushBufferedDynamicPrimitives(bool forceDiscard)
    {
        // With nothing queued and no forced discard, the buffer stays mapped and nothing happens.
        if (_dynamicBytesQueued == 0 && !forceDiscard)
        {
            return;
        }
        // The buffer must be unmapped before the GPU can read it for the draw.
        Context.UnmapSubresource(_dynamicVBuffer, 0);
        _dynamicVBufferMapBasePtr = IntPtr.Zero;

        if (_dynamicBytesQueued > 0)
        {
            // The vertex offset skips bytes already drawn, so the shared index buffer's first
            // indices address the first queued primitive.
            var vbBinding = new VertexBufferBinding(_dynamicVBuffer, _curMpi.Prim0.VertexByteSize, _dynamicBytesRendered);
            Context.InputAssembler.SetVertexBuffers(0, vbBinding);
            int numPrimitives = _dynamicBytesQueued / _curMpi.Prim0.PrimitiveByteSize;
            int numIndices = numPrimitives * _curMpi.Prim0.TotalIndexCount;

            Context.DrawIndexed(numIndices, 0, 0);

            _dynamicBytesRendered += _dynamicBytesQueued;
            _dynamicBytesQueued = 0;
        }

        // _dynamicBytesQueued is already 0 here after a draw, so the test is whether one more
        // primitive fits after the bytes drawn.
        if (forceDiscard || _dynamicBytesRendered + _dynamicBytesQueued + _curMpi.Prim0.PrimitiveByteSize > DYNAMIC_BUFFER_BYTES)
        {
            _dynamicVBufferMapBasePtr = Context.MapSubresource(_dynamicVBuffer, 0, MapMode.WriteDiscard, MapFlags.None).DataPointer;
            _dynamicBytesRendered = 0;
        }
        else
        {
            // WriteNoOverwrite keeps the earlier contents, which the GPU may still be reading,
            // while new bytes are appended after them.
            _dynamicVBufferMapBasePtr = Context.MapSubresource(_dynamicVBuffer, 0, MapMode.WriteNoOverwrite, MapFlags.None).DataPointer;
        }
    }

    /// <summary>
    /// Applies each dirty part in a fixed order (constant buffers, vertex layout, texture data,
    /// samplers, depth-stencil) and then clears every bit, including any bit not checked here.
    /// </summary>
    private void UpdateDirtyStates(MultiPrimitiveInfo mpi)
    {
        if ((_dirty & DirtyFlags.ConstantBuffers) != 0)
        {
            _curShader!.UpdateDirtyBuffers(Context);
        }
        if ((_dirty & DirtyFlags.PrimitiveType) != 0)
        {
            SetPrimitiveType(mpi);
        }
        if ((_dirty & DirtyFlags.TextureData) != 0)
        {
            _curShader!.UpdateDirtyTextureData();
        }

        if ((_dirty & DirtyFlags.TextureSamplerStates) != 0)
        {
            _curShader!.UpdateSamplerStates(Context);
        }
        if ((_dirty & DirtyFlags.DepthStencilState) != 0)
        {
            UpdateDepthStencilState();
        }

        _dirty = 0;
    }

    /// <summary>
    /// The input layout depends on both the shader and the primitive combination, while topology
    /// and the 16-bit index buffer come from the first primitive type; _curMpi is recorded so later
    /// draws can compare against it.
    /// </summary>
    private void SetPrimitiveType(MultiPrimitiveInfo primInfo)
    {
        //Set our vertex layout
        Context.InputAssembler.InputLayout = _curShader!.GetInputLayout(Device, primInfo);

        Context.InputAssembler.PrimitiveTopology = primInfo.Prim0.UnderlyingTopology;

        Context.InputAssembler.SetIndexBuffer(GetIndexBuffer(primInfo.Prim0), SharpDX.DXGI.Format.R16_UInt, 0);

        _curMpi = primInfo;
    }

    /// <summary>
    /// Built once per PrimitiveInfo: IndexBufferPrimitives copies of IndexPattern, each offset by i
    /// × TotalVertexCount. With pattern 0,1,2,2,1,3 and 4 vertices, primitive 1 gets 4,5,6,6,5,7;
    /// values above 32767 wrap in the short cast but keep the same 16 bits read as R16_UInt.
    /// </summary>
    private unsafe SharpDX.Direct3D11.Buffer GetIndexBuffer(PrimitiveInfo primInfo)
    {
        if (!_indexBuffers.TryGetValue(primInfo, out Buffer? ret))
        {
            BufferDescription indexBufferDesc = new()
            {
                BindFlags = BindFlags.IndexBuffer,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = sizeof(ushort) * INDEX_BUFFER_COUNT,
                StructureByteStride = 0,
                Usage = ResourceUsage.Default
            };

            // Temporary native memory, 16-byte aligned, holds the initial data; it is freed once
            // the buffer has been created from it.
            short* dat = (short*)NativeMemory.AlignedAlloc(sizeof(short) * (nuint)INDEX_BUFFER_COUNT, unchecked(sizeof(ushort) * 8));
            for (int i = 0; i < primInfo.IndexBufferPrimitives; i++)
            {
                int baseIndex = i * primInfo.TotalVertexCount;
                for (int j = 0; j < primInfo.TotalIndexCount; j++)
                {
                    dat[i * primInfo.TotalIndexCount + j] = (short)(primInfo.IndexPattern[j] + baseIndex);
                }
            }
            ret = new Buffer(Device, (nint)dat, indexBufferDesc);
            NativeMemory.AlignedFree(dat);

            _indexBuffers.Add(primInfo, ret);

        }
        return ret;
    }

    /// <summary>
    /// Blend states are created once per (mode, mask) pair and reused; each new one is also listed
    /// for disposal.
    /// </summary>
    private void SetBlendState(TargetBlendMode tbm, ChannelMask channelWriteMask)
    {
        //we use tuples for speed, and more importantly to get an easy hash
        var key = ((uint)tbm, (byte)channelWriteMask);
        if(!_blendStates.TryGetValue(key, out var blendState))
        {
            var desc = BlendStateDescription.Default();
            // ChannelMask has the bit values of ColorWriteMaskFlags (red 1, green 2, blue 4, alpha 8).
            desc.RenderTarget[0].RenderTargetWriteMask = (ColorWriteMaskFlags)channelWriteMask;
            // Blending is turned off only for One/Zero factors on both RGB and alpha with one of
            // the listed operators and a non-empty mask; for example One, Zero and Add write the
            // source unchanged, so the blend stage can be skipped. A None mask keeps blending on.
            desc.RenderTarget[0].IsBlendEnabled = channelWriteMask == ChannelMask.None || tbm.SourceRgbFactor != BlendFactor.One || tbm.DestRgbFactor != BlendFactor.Zero
                                                  || tbm.RgbOperator is not (BlendOperator.Add or BlendOperator.ReverseSubtract or BlendOperator.Subtract)
                                                  || tbm.SourceAlphaFactor != BlendFactor.One || tbm.DestAlphaFactor != BlendFactor.Zero
                                                  || tbm.AlphaOperator is not (BlendOperator.Add or BlendOperator.ReverseSubtract or BlendOperator.Subtract);
            desc.RenderTarget[0].SourceBlend = tbm.SourceRgbFactor.ToD3DBlendOption();
            desc.RenderTarget[0].DestinationBlend = tbm.DestRgbFactor.ToD3DBlendOption();
            desc.RenderTarget[0].BlendOperation = tbm.RgbOperator.ToD3DBlendOperation();
            desc.RenderTarget[0].SourceAlphaBlend = tbm.SourceAlphaFactor.ToD3DBlendOption();
            desc.RenderTarget[0].DestinationAlphaBlend = tbm.DestAlphaFactor.ToD3DBlendOption();
            desc.RenderTarget[0].AlphaBlendOperation = tbm.AlphaOperator.ToD3DBlendOperation();
            blendState = new SharpDX.Direct3D11.BlendState(Device, desc);
            blendState.DebugName = $"{tbm}, ChannelWriteMask: {channelWriteMask}";
            _blendStates.Add(key, blendState);
            _toDispose.Add(blendState);
        }
        // No blend factor, and a sample mask of −1, which enables every sample.
        Context.OutputMerger.SetBlendState(blendState, null, -1);
    }

    /// <summary>
    /// Stencil and depth modes are packed into one key, the stencil value shifted left by 8 above
    /// the depth byte; for example a stencil value of 0x102 with depth byte 0x03 gives 0x10203.
    /// </summary>
    private void UpdateDepthStencilState()
    {
        var key = (ulong)(uint)StencilBufferMode << 8 | (byte)DepthBufferMode;
        if(!_depthStencilStates.TryGetValue(key, out var depthStencilState))
        {
            // The stencil test is used only when the comparison is not Always, and writes only
            // when there is a modification and a non-zero write mask; an unused mask is set to 0
            // and stencil is enabled only if one of them is used.
            bool useStencilTest = StencilBufferMode.Comparison != StencilComparison.Always;
            bool useStencilWrite = StencilBufferMode.Modification != StencilModification.NoModification && StencilBufferMode.WriteMask != 0x0;
            var desc = new DepthStencilStateDescription()
            {
                // Direct3D writes no depth while depth is disabled, so writing without testing
                // keeps depth enabled and lets every pixel pass.
                IsDepthEnabled = DepthBufferMode.TestingEnabled || DepthBufferMode.WritingEnabled,
                DepthWriteMask = DepthBufferMode.WritingEnabled ? DepthWriteMask.All : DepthWriteMask.Zero,
                DepthComparison = DepthBufferMode.TestingEnabled ? Comparison.LessEqual : Comparison.Always,
                IsStencilEnabled = useStencilTest || useStencilWrite,
                StencilReadMask = !useStencilTest ? (byte)0 : StencilBufferMode.TestMask,
                StencilWriteMask = !useStencilWrite ? (byte)0 : StencilBufferMode.WriteMask,
                FrontFace = new DepthStencilOperationDescription()
                {
                    Comparison = StencilBufferMode.Comparison.ToD3DComparison(),
                    PassOperation = StencilBufferMode.Modification.ToD3DStencilOperation(),
                    FailOperation = StencilOperation.Keep,
                    DepthFailOperation = StencilOperation.Keep,
                },
                BackFace = new DepthStencilOperationDescription()
                {
                    Comparison = StencilBufferMode.Comparison.ToD3DComparison(),
                    PassOperation = StencilBufferMode.Modification.ToD3DStencilOperation(),
                    FailOperation = StencilOperation.Keep,
                    DepthFailOperation = StencilOperation.Keep,
                },
            };
            // Front and back faces share one stencil setup, and failing pixels keep their stencil
            // value.
            depthStencilState = new(Device, desc);
            _depthStencilStates.Add(key, depthStencilState);
            _toDispose.Add(depthStencilState);
        }
        // The reference value is passed on every call, because it is not part of the cached state
        // object.
        Context.OutputMerger.SetDepthStencilState(depthStencilState, StencilBufferMode.Reference);
    }

    /// <summary>
    /// The previous shader's textures are unbound before the new shader binds its own resources.
    /// </summary>
    private void SetShader(D3D11Shader shader)
    {
        _curShader?.UnbindTextures(Context);
        _curShader = shader;
        _curShader.BindToContext(Context);
        //ensure our primitive types are correct for this shader.
        _dirty |= DirtyFlags.PrimitiveType;
    }

    /// <summary>
    /// The viewport is clipped to the current render size; no overlap gives a zero-size viewport,
    /// and null covers the whole target. If the intersection behaves as a plain rectangle overlap,
    /// (−10, 0, 100, 100) on 800×600 becomes (0, 0, 90, 100).
    /// </summary>
    private void SetViewport(IntRect? viewport)
    {
        var clientRect = new IntRect(IntVector2.Zero, CurrentRenderSize);
        if (viewport is not null)
        {
            // An empty intersection turns into IntRect.Zero, so nothing is drawn rather than
            // falling back to the full target.
            viewport = viewport.Value.FindIntersection(clientRect) ?? IntRect.Zero;
        }
        if (viewport is null)
        {
            Context.Rasterizer.SetViewport(0, 0, clientRect.Width, clientRect.Height);
        }
        else
        {
            var vp = viewport.Value;
            Context.Rasterizer.SetViewport(vp.X, vp.Y, vp.Width, vp.Height);
        }
        SetScissorRect(Clipper);
    }

    /// <summary>
    /// A null target rebinds the back-buffer views; the viewport and scissor are reapplied because
    /// CurrentRenderSize may differ between targets.
    /// </summary>
    private void SetRenderTarget(D3D11RenderTarget? renderTarget)
    {
        if(renderTarget is not null)
        {
            Context.OutputMerger.SetRenderTargets(renderTarget.DepthStencilView, renderTarget.RenderTargetView);
        }
        else
        {
            // ReSharper disable once ConditionalAccessQualifierIsNonNullableAccordingToAPIContract
            Context.OutputMerger.SetRenderTargets(_dsView!, _rtView);
        }
        SetViewport(Viewport);
        SetScissorRect(Clipper);
    }

    /// <summary>
    /// Every change first flushes queued dynamic primitives so they draw under the old state. Most
    /// states are applied at once, but depth and stencil modes only set a dirty bit, and an unknown
    /// property throws.
    /// </summary>
    protected override void OnStateChanged(RenderStateProperty changedProperty)
    {
        FlushBufferedDynamicPrimitives(false);
        switch (changedProperty)
        {
            case RenderStateProperty.Shader:
                // A null Shader selects DefaultShader.
                SetShader((D3D11Shader)((object?)Shader ?? DefaultShader));
                break;
            case RenderStateProperty.Viewport:
                SetViewport(Viewport);
                break;
            case RenderStateProperty.Clipper:
                SetScissorRect(Clipper);
                break;
            case RenderStateProperty.RenderTarget:
                SetRenderTarget((D3D11RenderTarget)RenderTarget!);
                break;
            case RenderStateProperty.TargetBlendMode:
            case RenderStateProperty.ChannelWriteMask:
                SetBlendState(TargetBlendMode, ChannelWriteMask);
                break;
            case RenderStateProperty.DepthBufferMode:
            case RenderStateProperty.StencilBufferMode:
                _dirty |= DirtyFlags.DepthStencilState;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(changedProperty), changedProperty, null);
        }
    }

    /// <summary>
    /// Each constant hook flushes first so queued primitives keep the old value, writes the new
    /// value into the shader's constant data, and marks the constant buffers for upload on the next
    /// draw.
    /// </summary>
    protected override void OnCurrentBoolConstantChanged(ShaderConstant curConstant, bool value)
    {
        FlushBufferedDynamicPrimitives(false);
        ((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, (SharpDX.Mathematics.Interop.RawBool)value);
        _dirty |= DirtyFlags.ConstantBuffers;
    }

    protected override void OnCurrentIntConstantChanged(ShaderConstant curConstant, int value)
    {
        FlushBufferedDynamicPrimitives(false);
        ((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
        _dirty |= DirtyFlags.ConstantBuffers;
    }

    protected override void OnCurrentFloatConstantChanged(ShaderConstant curConstant, float value)
    {
        FlushBufferedDynamicPrimitives(false);
        ((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
        _dirty |= DirtyFlags.ConstantBuffers;
    }

    protected override void OnCurrentVector2ConstantChanged(ShaderConstant curConstant, Vector2 value)
    {
        FlushBufferedDynamicPrimitives(false);
        ((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
        _dirty |= DirtyFlags.ConstantBuffers;
    }

    protected override void OnCurrentVector3ConstantChanged(ShaderConstant curConstant, Vector3 value)
    {
        FlushBufferedDynamicPrimitives(false);
        ((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
        _dirty |= DirtyFlags.ConstantBuffers;
    }

    protected override void OnCurrentVector4ConstantChanged(ShaderConstant curConstant, Vector4 value)
    {
        FlushBufferedDynamicPrimitives(false);
        ((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
        _dirty |= DirtyFlags.ConstantBuffers;
    }

    protected override void OnCurrentColorConstantChanged(ShaderConstant curConstant, Color value)
    {
        FlushBufferedDynamicPrimitives(false);
        ((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
        _dirty |= DirtyFlags.ConstantBuffers;
    }

    protected override unsafe void OnCurrentMatrixConstantChanged(ShaderConstant curConstant, Matrix* value)
    {
        FlushBufferedDynamicPrimitives(false);
        ((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
        _dirty |= DirtyFlags.ConstantBuffers;
    }

    /// <summary>
    /// Texture constants are bound at once instead of through a dirty bit, with the white texture
    /// standing in for null; pending texture data is updated before binding.
    /// </summary>
    protected override void OnCurrentTextureConstantChanged(ShaderConstant curConstant, Texture? value)
    {
        FlushBufferedDynamicPrimitives(false);
        var tex = (ID3D11Texture)(value ?? _whiteTex);
        tex.UpdateDirtyData();
        var constant = (D3D11Shader.D3D11TextureConstant)curConstant;
        constant.UpdateTexture(this, Context, tex);
    }

    /// <summary>
    /// Smooth uses linear filtering at every stage; Pixel uses point min and mag with linear mip
    /// blending. Clamp maps to Clamp, Repeat to Wrap, W is always clamped, and any other mode
    /// throws.
    /// </summary>
    private static void GetSamplerStateDescription(TextureSampleMode sampleMode, TextureUVMode uMode, TextureUVMode vMode, out SamplerStateDescription desc)
    {
        desc = SamplerStateDescription.Default();
        desc.Filter = sampleMode switch
        {
            TextureSampleMode.Smooth => Filter.MinMagMipLinear,
            TextureSampleMode.Pixel => Filter.MinMagPointMipLinear,
            _ => throw new ArgumentOutOfRangeException(nameof(sampleMode), sampleMode, null),
        };
        desc.AddressU = uMode switch
        {
            TextureUVMode.Clamp => SharpDX.Direct3D11.TextureAddressMode.Clamp,
            TextureUVMode.Repeat => SharpDX.Direct3D11.TextureAddressMode.Wrap,
            _ => throw new ArgumentOutOfRangeException(nameof(uMode), uMode, null),
        };
        desc.AddressV = vMode switch
        {
            TextureUVMode.Clamp => SharpDX.Direct3D11.TextureAddressMode.Clamp,
            TextureUVMode.Repeat => SharpDX.Direct3D11.TextureAddressMode.Wrap,
            _ => throw new ArgumentOutOfRangeException(nameof(vMode), vMode, null),
        };
        desc.AddressW = SharpDX.Direct3D11.TextureAddressMode.Clamp;
    }

    /// <summary>
    /// Each call wraps the object in a new weak reference, and these compare by reference, so
    /// adding the same object twice gives two separate entries.
    /// </summary>
    internal void AddOwnedDisposable(IDisposable obj, out WeakReference<IDisposable> wr)
    {
        wr = new WeakReference<IDisposable>(obj);
        if (!_ownedDisposables.TryAdd(wr, null))
        {
            throw new Exception("Internal error.");
        }
    }

    /// <summary>
    /// Removes by the exact reference returned from AddOwnedDisposable and sets the caller's field
    /// to null, so a second call does nothing; an unknown reference throws.
    /// </summary>
    internal void RemoveOwnedDisposable(ref WeakReference<IDisposable>? wr)
    {
        if (wr is not null)
        {
            if (!_ownedDisposables.TryRemove(wr, out _))
            {
                throw new Exception("Internal error.");
            }
            wr = null;
        }
    }

    /// <summary>
    /// Calls to it are kept only in builds that define DEBUG, and the body does nothing.
    /// </summary>
    [Conditional("DEBUG")]
    internal void AssertOnMainThread()
    {
    }
}
