using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Halfling.Graphics.D3D11;

/// <summary>
/// A vertex and pixel shader pair with the constants both stages declare. Each constant buffer
/// (cbuffer) has a CPU copy that the buffer constants write into; the copies of changed buffers are
/// sent to the device before the next draw (<see cref="UpdateDirtyBuffers"/>). Textures are bound
/// to the pixel stage, each with the sampler named after it (<c>name_sampler</c>) or the sampler of
/// the same slot.
/// </summary>
internal sealed class D3D11Shader : Shader
{
    /// <summary>
    /// One constant buffer: the device buffer, its CPU copy and the slot of each stage that uses it
    /// (-1 when a stage does not).
    /// </summary>
    internal sealed class ConstantBufferInfo
    {
        public readonly string Name;
        public readonly Buffer Buffer;
        public readonly byte[] Data;
        public int VertexSlot = -1;
        public int PixelSlot = -1;
        public bool Dirty = true;

        public ConstantBufferInfo(string name, Buffer buffer, int size)
        {
            Name = name;
            Buffer = buffer;
            Data = new byte[size];
        }
    }

    /// <summary>
    /// A constant that lives in a constant buffer: a bool, int, float, vector, color or matrix.
    /// </summary>
    internal sealed class D3D11BufferConstant : ShaderConstant
    {
        private readonly ConstantBufferInfo _buffer;
        private readonly int _offset;
        private readonly int _size;
        private readonly bool _transposeMatrix;

        internal D3D11BufferConstant(D3D11Shader shader, string name, ShaderConstantType type, ConstantBufferInfo buffer, int offset, int size, bool transposeMatrix)
            : base(shader, name, type)
        {
            _buffer = buffer;
            _offset = offset;
            _size = size;
            _transposeMatrix = transposeMatrix;
        }

        /// <summary>
        /// Writes a value into the CPU copy of the buffer (at most the variable's size, e.g. a
        /// Vector4 into a float3 writes 12 bytes) and marks the buffer for upload.
        /// </summary>
        internal unsafe void Update<T>(D3D11GraphicsManager gfx, T value) where T : unmanaged
        {
            fixed (byte* dest = &_buffer.Data[_offset])
            {
                Unsafe.CopyBlockUnaligned(dest, &value, (uint)Math.Min(sizeof(T), _size));
            }
            _buffer.Dirty = true;
        }

        /// <summary>
        /// Halfling matrices are stored row by row; HLSL matrices are column-major unless declared
        /// row_major, so those get the transpose.
        /// </summary>
        internal unsafe void Update(D3D11GraphicsManager gfx, Matrix* value)
        {
            Matrix m = *value;
            if (_transposeMatrix)
            {
                m = new Matrix(m.M11, m.M21, m.M31, m.M41,
                               m.M12, m.M22, m.M32, m.M42,
                               m.M13, m.M23, m.M33, m.M43,
                               m.M14, m.M24, m.M34, m.M44);
            }
            Update(gfx, m);
        }
    }

    /// <summary>
    /// A texture of the pixel stage and the sampler it is read with.
    /// </summary>
    internal sealed class D3D11TextureConstant : ShaderConstant
    {
        private readonly D3D11Shader _shader;
        internal readonly int TextureSlot;
        internal readonly int SamplerSlot;
        internal ID3D11Texture? Texture;

        internal D3D11TextureConstant(D3D11Shader shader, string name, int textureSlot, int samplerSlot)
            : base(shader, name, ShaderConstantType.Texture)
        {
            _shader = shader;
            TextureSlot = textureSlot;
            SamplerSlot = samplerSlot;
        }

        /// <summary>
        /// Sets the texture; while the shader is bound, the texture and its sampler are bound at
        /// once, and the bind counts move from the old texture to the new one.
        /// </summary>
        internal void UpdateTexture(D3D11GraphicsManager gfx, DeviceContext ctx, ID3D11Texture tex)
        {
            if (_shader._bound)
            {
                Texture?.DecrementBindCount();
                tex.IncrementBindCount();
                ctx.PixelShader.SetShaderResource(TextureSlot, tex.ResourceView);
                ctx.PixelShader.SetSampler(SamplerSlot, tex.GetSamplerState());
            }
            Texture = tex;
        }
    }

    private readonly D3D11GraphicsManager _gfx;
    private readonly VertexShader _vertexShader;
    private readonly PixelShader _pixelShader;
    private readonly byte[] _vertexBytecode;
    private readonly List<ConstantBufferInfo> _buffers = new();
    private readonly List<ShaderConstant> _constants = new();
    private readonly List<D3D11TextureConstant> _textures = new();
    private readonly Dictionary<(ShaderConstantID, ShaderConstantType), ShaderConstant> _constantsById = new();
    private readonly Dictionary<MultiPrimitiveInfo, InputLayout> _inputLayouts = new();
    private string _debugName = "";
    private bool _bound;
    private bool _disposed;

    public override IReadOnlyList<ShaderConstant> Constants => _constants;

    public override string DebugName
    {
        get => _debugName;
        set
        {
            _debugName = value;
            _vertexShader.DebugName = value;
            _pixelShader.DebugName = value;
        }
    }

    /// <summary>
    /// Creates the stages from compiled bytecode and the constants from their reflection data.
    /// </summary>
    internal D3D11Shader(D3D11GraphicsManager gfx, CreationParameters createParams, byte[] vertexBytecode, byte[] pixelBytecode)
        : base(createParams)
    {
        _gfx = gfx ?? throw new ArgumentNullException(nameof(gfx));
        _vertexBytecode = vertexBytecode;
        _vertexShader = new VertexShader(gfx.Device, vertexBytecode);
        _pixelShader = new PixelShader(gfx.Device, pixelBytecode);

        using (var vsReflection = new ShaderReflection(vertexBytecode))
            AddConstants(vsReflection, false);
        using (var psReflection = new ShaderReflection(pixelBytecode))
            AddConstants(psReflection, true);
    }

    ~D3D11Shader()
    {
        Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                lock (_gfx.ContextLock)
                    base.Dispose(disposing);

                GC.SuppressFinalize(this);
                foreach (var layout in _inputLayouts.Values)
                    layout.Dispose();
                _inputLayouts.Clear();
                foreach (var buffer in _buffers)
                    buffer.Buffer.Dispose();
                _vertexShader.Dispose();
                _pixelShader.Dispose();
            }
            _disposed = true;
        }
    }

    public override ShaderConstant GetConstant(ShaderConstantID id, ShaderConstantType type)
    {
        if (!_constantsById.TryGetValue((id, type), out var sc))
            throw new KeyNotFoundException($"Shader '{DebugName}' does not define a {type} constant '{id}'.");
        return sc;
    }

    public override bool TryGetConstant(ShaderConstantID id, ShaderConstantType type, [MaybeNullWhen(false)] out ShaderConstant sc)
    {
        return _constantsById.TryGetValue((id, type), out sc);
    }

    public override bool DefinesConstant(ShaderConstantID id, ShaderConstantType type)
    {
        return _constantsById.ContainsKey((id, type));
    }

    protected override GraphicsManager GetGraphicsManager() => _gfx;

    /// <summary>
    /// Makes this the shader of the context: both stages, the constant buffers at their slots and
    /// the textures with their samplers.
    /// </summary>
    internal void BindToContext(DeviceContext ctx)
    {
        ctx.VertexShader.Set(_vertexShader);
        ctx.PixelShader.Set(_pixelShader);
        foreach (var buffer in _buffers)
        {
            if (buffer.VertexSlot >= 0)
                ctx.VertexShader.SetConstantBuffer(buffer.VertexSlot, buffer.Buffer);
            if (buffer.PixelSlot >= 0)
                ctx.PixelShader.SetConstantBuffer(buffer.PixelSlot, buffer.Buffer);
        }
        foreach (var tex in _textures)
        {
            if (tex.Texture is not null)
            {
                tex.Texture.IncrementBindCount();
                ctx.PixelShader.SetShaderResource(tex.TextureSlot, tex.Texture.ResourceView);
                ctx.PixelShader.SetSampler(tex.SamplerSlot, tex.Texture.GetSamplerState());
            }
        }
        _bound = true;
    }

    /// <summary>
    /// Clears this shader's texture slots, so no texture stays bound after a switch of shader.
    /// </summary>
    internal void UnbindTextures(DeviceContext ctx)
    {
        foreach (var tex in _textures)
        {
            if (tex.Texture is not null)
            {
                tex.Texture.DecrementBindCount();
                ctx.PixelShader.SetShaderResource(tex.TextureSlot, null);
            }
        }
        _bound = false;
    }

    /// <summary>
    /// The input layout that feeds this shader's vertex stage from the primitive types of a draw,
    /// the i-th type from vertex buffer slot i. Made once per set of types.
    /// </summary>
    internal InputLayout GetInputLayout(Device device, MultiPrimitiveInfo mpi)
    {
        if (!_inputLayouts.TryGetValue(mpi, out var layout))
        {
            var elements = new List<InputElement>();
            for (int slot = 0; slot < mpi.PrimitiveTypeCount; slot++)
            {
                foreach (var element in mpi[slot]!.InputElements)
                {
                    var elem = element;
                    elem.Slot = slot;
                    elements.Add(elem);
                }
            }
            layout = new InputLayout(device, _vertexBytecode, elements.ToArray());
            _inputLayouts.Add(mpi, layout);
        }
        return layout;
    }

    /// <summary>
    /// Sends the CPU copies of changed constant buffers to the device.
    /// </summary>
    internal void UpdateDirtyBuffers(DeviceContext ctx)
    {
        foreach (var buffer in _buffers)
        {
            if (buffer.Dirty)
            {
                ctx.UpdateSubresource(buffer.Data, buffer.Buffer);
                buffer.Dirty = false;
            }
        }
    }

    /// <summary>
    /// Sends changed pixels of the bound textures to the device.
    /// </summary>
    internal void UpdateDirtyTextureData()
    {
        foreach (var tex in _textures)
            tex.Texture?.UpdateDirtyData();
    }

    /// <summary>
    /// Binds again the sampler of each texture, after its sample or UV modes changed.
    /// </summary>
    internal void UpdateSamplerStates(DeviceContext ctx)
    {
        foreach (var tex in _textures)
        {
            if (tex.Texture is not null)
                ctx.PixelShader.SetSampler(tex.SamplerSlot, tex.Texture.GetSamplerState());
        }
    }

    /// <summary>
    /// Adds the constant buffers, their variables and (for the pixel stage) the textures one stage
    /// declares. A cbuffer both stages declare is shared, by name.
    /// </summary>
    private void AddConstants(ShaderReflection reflection, bool pixelStage)
    {
        var desc = reflection.Description;
        var samplerSlots = new Dictionary<string, int>();
        for (int i = 0; i < desc.BoundResources; i++)
        {
            var res = reflection.GetResourceBindingDescription(i);
            if (res.Type == ShaderInputType.Sampler)
                samplerSlots[res.Name] = res.BindPoint;
        }

        for (int i = 0; i < desc.BoundResources; i++)
        {
            var res = reflection.GetResourceBindingDescription(i);
            if (res.Type == ShaderInputType.ConstantBuffer)
            {
                var info = GetOrAddBuffer(reflection.GetConstantBuffer(res.Name));
                if (pixelStage)
                    info.PixelSlot = res.BindPoint;
                else
                    info.VertexSlot = res.BindPoint;
            }
            else if (res.Type == ShaderInputType.Texture && pixelStage)
            {
                if (!samplerSlots.TryGetValue(res.Name + "_sampler", out int samplerSlot))
                    samplerSlot = res.BindPoint;
                var tex = new D3D11TextureConstant(this, res.Name, res.BindPoint, samplerSlot);
                _textures.Add(tex);
                AddConstant(tex);
            }
        }
    }

    private ConstantBufferInfo GetOrAddBuffer(ConstantBuffer cbuffer)
    {
        var cbDesc = cbuffer.Description;
        foreach (var existing in _buffers)
        {
            if (existing.Name == cbDesc.Name)
                return existing;
        }

        var buffer = new Buffer(_gfx.Device, new BufferDescription()
        {
            BindFlags = BindFlags.ConstantBuffer,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.None,
            // Constant buffers are made of 16-byte registers.
            SizeInBytes = (cbDesc.Size + 15) / 16 * 16,
            StructureByteStride = 0,
            Usage = ResourceUsage.Default
        });
        buffer.DebugName = cbDesc.Name;
        var info = new ConstantBufferInfo(cbDesc.Name, buffer, (cbDesc.Size + 15) / 16 * 16);
        _buffers.Add(info);

        for (int i = 0; i < cbDesc.VariableCount; i++)
        {
            var variable = cbuffer.GetVariable(i);
            var varDesc = variable.Description;
            var typeDesc = variable.GetVariableType().Description;
            foreach (var type in GetConstantTypes(typeDesc))
            {
                AddConstant(new D3D11BufferConstant(this, varDesc.Name, type, info, varDesc.StartOffset, varDesc.Size,
                    typeDesc.Class == ShaderVariableClass.MatrixColumns));
            }
        }
        return info;
    }

    /// <summary>
    /// The engine types a HLSL variable can be set as: bool, int, float, float2, float3, float4
    /// (as a vector or a color) and float4x4. Other variables (arrays, structs ...) get none.
    /// </summary>
    private static IEnumerable<ShaderConstantType> GetConstantTypes(ShaderTypeDescription typeDesc)
    {
        if (typeDesc.ElementCount > 0)
            yield break;

        switch (typeDesc.Class)
        {
            case ShaderVariableClass.Scalar:
                switch (typeDesc.Type)
                {
                    case ShaderVariableType.Bool: yield return ShaderConstantType.Bool; break;
                    case ShaderVariableType.Int: yield return ShaderConstantType.Int; break;
                    case ShaderVariableType.Float: yield return ShaderConstantType.Float; break;
                }
                break;
            case ShaderVariableClass.Vector when typeDesc.Type == ShaderVariableType.Float:
                switch (typeDesc.ColumnCount)
                {
                    case 2: yield return ShaderConstantType.Vector2; break;
                    case 3: yield return ShaderConstantType.Vector3; break;
                    case 4:
                        yield return ShaderConstantType.Vector4;
                        yield return ShaderConstantType.Color;
                        break;
                }
                break;
            case ShaderVariableClass.MatrixRows or ShaderVariableClass.MatrixColumns
                when typeDesc.Type == ShaderVariableType.Float && typeDesc.RowCount == 4 && typeDesc.ColumnCount == 4:
                yield return ShaderConstantType.Matrix;
                break;
        }
    }

    private void AddConstant(ShaderConstant constant)
    {
        if (_constantsById.TryAdd((constant.ID, constant.Type), constant))
            _constants.Add(constant);
    }
}
