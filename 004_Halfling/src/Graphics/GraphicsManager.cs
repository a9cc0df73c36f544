using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Windows;

namespace Halfling.Graphics;

/// <summary>
/// Draws into a <see cref="Windows.Window"/> through a graphics device. It holds the render state
/// (shader, transform, color, texture, viewport, clipper, render target, blend, depth and stencil
/// modes) that every draw uses, and tells its platform subclass of each change
/// (<see cref="OnStateChanged"/> and the <c>OnCurrent...ConstantChanged</c> methods).
/// Drawing happens between <see cref="BeginDraw"/> and <see cref="EndDraw"/>.
/// </summary>
public abstract class GraphicsManager : IDisposable
{
	/// <summary>
	/// Pops one state stack when disposed, so a push can be undone by a <c>using</c> block.
	/// </summary>
	public readonly struct StatePopper : IDisposable
	{
		private readonly GraphicsManager _gfx;
		private readonly RenderStateProperty? _property;

		internal StatePopper(GraphicsManager gfx, RenderStateProperty? property)
		{
			_gfx = gfx;
			_property = property;
		}

		public void Dispose()
		{
			switch(_property)
			{
				case null:
					_gfx.PopTransform();
					break;
				case RenderStateProperty.Clipper:
					_gfx.PopClipper();
					break;
				case RenderStateProperty.Viewport:
					_gfx.PopViewport();
					break;
				case RenderStateProperty.RenderTarget:
					_gfx.PopRenderTarget();
					break;
			}
		}
	}

	/// <summary>
	/// The source of the default shader: draws each vertex through <c>_transform</c>, and colors it
	/// with its vertex color times <c>_color</c> times the <c>_texture</c> sample.
	/// </summary>
	private const string DEFAULT_SHADER_SOURCE = @"
cbuffer Constants : register(b0)
{
	row_major float4x4 _transform;
	float4 _color;
};
Texture2D _texture : register(t0);
SamplerState _texture_sampler : register(s0);

struct VertexIn
{
	float3 pos : POSITION;
	float4 color : COLOR;
	float2 uv : TEXCOORD0;
};

struct PixelIn
{
	float4 pos : SV_POSITION;
	float4 color : COLOR;
	float2 uv : TEXCOORD0;
};

PixelIn vert(VertexIn input)
{
	PixelIn output;
	output.pos = mul(_transform, float4(input.pos, 1.0));
	output.color = input.color * _color;
	output.uv = input.uv;
	return output;
}

float4 pix(PixelIn input) : SV_TARGET
{
	return _texture.Sample(_texture_sampler, input.uv) * input.color;
}
";

	protected readonly DrawEnder _drawEnder;
	private readonly Window _window;

	private readonly Stack<Matrix> _transforms = new();
	private readonly Stack<IntRect?> _clippers = new();
	private readonly Stack<IntRect?> _viewports = new();
	private readonly Stack<RenderTarget?> _renderTargets = new();

	private Shader? _shader;
	private Matrix _transform = Matrix.Identity;
	private Color _color = Color.White;
	private Texture? _texture;
	private IntRect? _viewport;
	private IntRect? _clipper;
	private RenderTarget? _renderTarget;
	private TargetBlendMode _targetBlendMode = TargetBlendMode.AlphaBlend;
	private ChannelMask _channelWriteMask = ChannelMask.All;
	private DepthBufferMode _depthBufferMode;
	private StencilBufferMode _stencilBufferMode;

	/// <summary>
	/// False while nothing can be shown (e.g. the window is minimized); callers may skip drawing.
	/// </summary>
	public abstract bool CanRender { get; }
	public abstract TextureFactory Textures { get; }
	public abstract ShaderFactory Shaders { get; }
	public abstract FontFactory Fonts { get; }
	public abstract GraphicsCapabilities Capabilities { get; }

	/// <summary>
	/// The shader drawing uses when <see cref="Shader"/> is null.
	/// </summary>
	public Shader DefaultShader { get; private set; } = null!;

	/// <summary>
	/// The shader draws use; null means <see cref="DefaultShader"/>. The transform, color and
	/// texture carry over to the new shader.
	/// </summary>
	public Shader? Shader
	{
		get => _shader;
		set
		{
			if(ReferenceEquals(value, _shader)) return;
			_shader = value;
			OnStateChanged(RenderStateProperty.Shader);
			SetMatrix(BuiltinShaderConstantIDs.Transform, in _transform);
			SetColor(BuiltinShaderConstantIDs.Color, _color);
			SetTexture(BuiltinShaderConstantIDs.Texture, _texture);
		}
	}

	/// <summary>
	/// The shader draws actually use: <see cref="Shader"/>, or <see cref="DefaultShader"/>.
	/// </summary>
	public Shader CurrentShader => _shader ?? DefaultShader;

	/// <summary>
	/// The transform from the coordinates of drawn vertices to clip space (-1 to 1, Y up), the
	/// <c>_transform</c> constant of the shader.
	/// </summary>
	public Matrix Transform
	{
		get => _transform;
		set
		{
			_transform = value;
			SetMatrix(BuiltinShaderConstantIDs.Transform, in _transform);
		}
	}

	/// <summary>
	/// The transform in effect at the last <see cref="PushTransform()"/> (the one
	/// <see cref="PopTransform"/> returns to), or the identity when nothing is pushed. Drawing
	/// vertices already transformed relative to that point uses it.
	/// </summary>
	public Matrix BaseTransform => _transforms.Count > 0 ? _transforms.Peek() : Matrix.Identity;

	/// <summary>
	/// The color every drawn vertex is multiplied by, the <c>_color</c> constant of the shader.
	/// </summary>
	public Color Color
	{
		get => _color;
		set
		{
			_color = value;
			SetColor(BuiltinShaderConstantIDs.Color, value);
		}
	}

	/// <summary>
	/// Sets <see cref="Color"/>, the color every drawn vertex is multiplied by.
	/// </summary>
	public void SetColor(Color value) => Color = value;

	/// <summary>
	/// The texture drawn with, the <c>_texture</c> constant of the shader; null draws plain white.
	/// </summary>
	public Texture? Texture
	{
		get => _texture;
		set
		{
			_texture = value;
			SetTexture(BuiltinShaderConstantIDs.Texture, value);
		}
	}

	/// <summary>
	/// The part of the render target clip space maps onto, in pixels; null is all of it.
	/// </summary>
	public IntRect? Viewport
	{
		get => _viewport;
		set
		{
			if(Nullable.Equals(value, _viewport)) return;
			_viewport = value;
			OnStateChanged(RenderStateProperty.Viewport);
		}
	}

	/// <summary>
	/// The pixels drawing may change; null is all of them.
	/// </summary>
	public IntRect? Clipper
	{
		get => _clipper;
		set
		{
			if(Nullable.Equals(value, _clipper)) return;
			_clipper = value;
			OnStateChanged(RenderStateProperty.Clipper);
		}
	}

	/// <summary>
	/// Where drawing goes; null is the window.
	/// </summary>
	public RenderTarget? RenderTarget
	{
		get => _renderTarget;
		set
		{
			if(ReferenceEquals(value, _renderTarget)) return;
			_renderTarget = value;
			OnStateChanged(RenderStateProperty.RenderTarget);
		}
	}

	public TargetBlendMode TargetBlendMode
	{
		get => _targetBlendMode;
		set
		{
			if(value == _targetBlendMode) return;
			_targetBlendMode = value;
			OnStateChanged(RenderStateProperty.TargetBlendMode);
		}
	}

	/// <summary>
	/// The color channels drawing writes.
	/// </summary>
	public ChannelMask ChannelWriteMask
	{
		get => _channelWriteMask;
		set
		{
			if(value == _channelWriteMask) return;
			_channelWriteMask = value;
			OnStateChanged(RenderStateProperty.ChannelWriteMask);
		}
	}

	public DepthBufferMode DepthBufferMode
	{
		get => _depthBufferMode;
		set
		{
			if(value == _depthBufferMode) return;
			_depthBufferMode = value;
			OnStateChanged(RenderStateProperty.DepthBufferMode);
		}
	}

	public StencilBufferMode StencilBufferMode
	{
		get => _stencilBufferMode;
		set
		{
			if(value == _stencilBufferMode) return;
			_stencilBufferMode = value;
			OnStateChanged(RenderStateProperty.StencilBufferMode);
		}
	}

	/// <summary>
	/// The size of what is drawn into: the render target, or the window.
	/// </summary>
	public IntVector2 CurrentRenderSize => _renderTarget?.ActualSize ?? _window.Size;

	/// <summary>
	/// The size of the viewport, or of what is drawn into when there is none.
	/// </summary>
	public IntVector2 CurrentViewportSize => _viewport?.Size ?? CurrentRenderSize;

	protected GraphicsManager(Window win)
	{
		_window = win ?? throw new ArgumentNullException(nameof(win));
		_drawEnder = new DrawEnder(this);
	}

	/// <summary>
	/// Makes the default shader with <see cref="Shaders"/> and draws with it. A subclass calls it
	/// once its factories are set.
	/// </summary>
	protected void InitDefaultShader()
	{
		DefaultShader = Shaders.Create(Encoding.UTF8.GetBytes(DEFAULT_SHADER_SOURCE), Shader.DefaultVertexEntryPoint, Shader.DefaultPixelEntryPoint);
		OnStateChanged(RenderStateProperty.Shader);
		SetMatrix(BuiltinShaderConstantIDs.Transform, in _transform);
		SetColor(BuiltinShaderConstantIDs.Color, _color);
		SetTexture(BuiltinShaderConstantIDs.Texture, _texture);
	}

	#region Drawing
	/// <summary>
	/// Starts drawing a frame. Dispose the result (or call <see cref="EndDraw"/>) when done.
	/// </summary>
	public abstract DrawEnder BeginDraw();
	public abstract void EndDraw();

	/// <summary>
	/// Draws one primitive, a struct with a <see cref="CustomPrimitiveAttribute"/>. This draws it
	/// through a temporary array; a platform with a faster path overrides it.
	/// </summary>
	public virtual void Draw<T>(in T primitive) where T : unmanaged
	{
		using var array = CreateGraphicsArray(new[] { primitive }, PerformanceMode.DynamicStreaming);
		Draw(array, 0, 1);
	}
	/// <summary>
	/// Draws <paramref name="count"/> primitives of an array from <paramref name="start"/>.
	/// </summary>
	public abstract void Draw<T>(GraphicsArray<T> array, int start, int count) where T : unmanaged;
	public abstract void DrawInterleaved<T1, T2>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, int firstQuad, int quadCount)
		where T1 : unmanaged where T2 : unmanaged;
	public abstract void DrawInterleaved<T1, T2, T3>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, int firstQuad, int quadCount)
		where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged;
	public abstract void DrawInterleaved<T1, T2, T3, T4>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, int firstQuad, int quadCount)
		where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged;
	public abstract void DrawInterleaved<T1, T2, T3, T4, T5>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, int firstQuad, int quadCount)
		where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged;
	public abstract void DrawInterleaved<T1, T2, T3, T4, T5, T6>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, int firstQuad, int quadCount)
		where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged;
	public abstract void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, GraphicsArray<T7> array7, int firstQuad, int quadCount)
		where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged where T7 : unmanaged;
	public abstract void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7, T8>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, GraphicsArray<T7> array7, GraphicsArray<T8> array8, int firstQuad, int quadCount)
		where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged where T7 : unmanaged where T8 : unmanaged;

	/// <summary>
	/// Draws every primitive of an array.
	/// </summary>
	public void Draw<T>(GraphicsArray<T> array) where T : unmanaged
	{
		if(array is null) throw new ArgumentNullException(nameof(array));
		Draw(array, 0, array.Size);
	}

	/// <summary>
	/// Draws every primitive of a list.
	/// </summary>
	public void Draw<T>(in GraphicsList<T> list) where T : unmanaged
	{
		list.Draw(this);
	}

	/// <summary>
	/// Clears the viewport (inside the clipper) of what is drawn into: the color to
	/// <paramref name="color"/>, the depth to <paramref name="depth"/>, the stencil to
	/// <paramref name="stencil"/>. A null leaves that buffer as it is.
	/// </summary>
	public abstract void Clear(Color? color, float? depth = null, byte? stencil = null);

	/// <summary>
	/// Clears the color of the viewport (inside the clipper) to <see cref="Color.Zero"/>, leaving
	/// the depth and stencil as they are.
	/// </summary>
	public void Clear()
	{
		Clear(Color.Zero);
	}
	#endregion

	#region Resources
	/// <param name="mipLevels">The number of mip levels; 0 gives a full chain.</param>
	public abstract RenderTarget CreateRenderTarget(IntVector2 size, bool depthStencil = false, int mipLevels = 1);

	/// <summary>
	/// A render target the size of the current viewport times <paramref name="scale"/>.
	/// </summary>
	public RenderTarget CreateFullViewportRenderTarget(float scale = 1, bool depthStencil = false, int mipLevels = 1)
	{
		return CreateRenderTarget(GetScaledViewportSize(scale), depthStencil, mipLevels);
	}

	/// <summary>
	/// Keeps a render target the size of the current viewport times <paramref name="scale"/>:
	/// makes it when there is none and makes it again (disposing the old one) when the size or
	/// depth buffer differ.
	/// </summary>
	/// <returns>True when the target was made anew, so its contents are blank.</returns>
	public bool UpdateOrCreateFullViewportRenderTarget(ref RenderTarget? target, float scale = 1, bool depthStencil = false, int mipLevels = 1)
	{
		var size = GetScaledViewportSize(scale);
		if(target is not null && target.ActualSize == size && target.HasDepthStencil == depthStencil)
		{
			return false;
		}

		target?.Dispose();
		target = CreateRenderTarget(size, depthStencil, mipLevels);
		return true;
	}

	public abstract GraphicsArray<T> CreateGraphicsArray<T>(int size, PerformanceMode perfMode) where T : unmanaged;
	/// <summary>
	/// An array holding a copy of <paramref name="initData"/>; by default it never changes.
	/// </summary>
	public abstract GraphicsArray<T> CreateGraphicsArray<T>(T[] initData, PerformanceMode perfMode = PerformanceMode.Immutable) where T : unmanaged;

	/// <summary>
	/// The last frame shown, read back from the screen.
	/// </summary>
	public abstract TextureData GetLastFrameScreenShot();
	/// <summary>
	/// The frame being drawn, read back once it is finished.
	/// </summary>
	public abstract Task<TextureData> GetEndOfFrameScreenShot();
	/// <summary>
	/// Copies a rectangle of the window's back buffer into a render target.
	/// </summary>
	public abstract void CopyBackBufferTo(RenderTarget target, IntRect sourceRect, IntVector2 destLoc, bool copyRgba = true, bool copyDepthStencil = false);

	/// <summary>
	/// Copies the colors of the window's back buffer (and, with <paramref name="copyDepthStencil"/>,
	/// its depth and stencil) into the top left of a render target, as much of it as fits.
	/// </summary>
	public void CopyBackBufferTo(RenderTarget target, bool copyDepthStencil = false)
	{
		CopyBackBufferTo(target, true, copyDepthStencil);
	}

	/// <summary>
	/// Copies the window's back buffer, the colors and (or) the depth and stencil, into the top left
	/// of a render target, as much of it as fits.
	/// </summary>
	public void CopyBackBufferTo(RenderTarget target, bool copyRgba, bool copyDepthStencil)
	{
		if(target is null) throw new ArgumentNullException(nameof(target));
		CopyBackBufferTo(target, new IntRect(IntVector2.Zero, IntVector2.Min(_window.Size, target.ActualSize)), IntVector2.Zero, copyRgba, copyDepthStencil);
	}

	/// <summary>
	/// Text about the device for problem reports.
	/// </summary>
	public abstract string GetDebugText();
	#endregion

	#region State stacks
	/// <summary>
	/// Saves the transform, to be restored by disposing the result (or <see cref="PopTransform"/>).
	/// </summary>
	public StatePopper PushTransform()
	{
		_transforms.Push(_transform);
		return new StatePopper(this, null);
	}

	/// <summary>
	/// Saves the transform and sets another.
	/// </summary>
	public StatePopper PushTransform(in Matrix transform)
	{
		var popper = PushTransform();
		Transform = transform;
		return popper;
	}

	/// <summary>
	/// Saves the transform and applies another before it: vertices go through
	/// <paramref name="transform"/> first, then the saved transform.
	/// </summary>
	public StatePopper PushTransformMultiply(in Matrix transform)
	{
		var popper = PushTransform();
		Transform = _transform * transform;
		return popper;
	}

	public void PopTransform()
	{
		Transform = _transforms.Pop();
	}

	/// <summary>
	/// Saves the clipper, to be restored by disposing the result (or <see cref="PopClipper"/>).
	/// </summary>
	public StatePopper PushClipper()
	{
		_clippers.Push(_clipper);
		return new StatePopper(this, RenderStateProperty.Clipper);
	}

	/// <summary>
	/// Saves the clipper and sets another.
	/// </summary>
	public StatePopper PushClipper(IntRect? clipper)
	{
		var popper = PushClipper();
		Clipper = clipper;
		return popper;
	}

	/// <summary>
	/// Saves the clipper and narrows it to its overlap with a rectangle (rounded out to whole
	/// pixels). No overlap clips everything.
	/// </summary>
	public StatePopper PushClipperIntersect(Rect rect)
	{
		var popper = PushClipper();
		var pixels = IntRect.FromEdges((int)MathF.Floor(rect.Left), (int)MathF.Floor(rect.Top), (int)MathF.Ceiling(rect.Right), (int)MathF.Ceiling(rect.Bottom));
		Clipper = _clipper is null ? pixels : (_clipper.Value.FindIntersection(pixels) ?? IntRect.Zero);
		return popper;
	}

	public void PopClipper()
	{
		Clipper = _clippers.Pop();
	}

	/// <summary>
	/// Saves the viewport, to be restored by disposing the result (or <see cref="PopViewport"/>).
	/// </summary>
	public StatePopper PushViewport()
	{
		_viewports.Push(_viewport);
		return new StatePopper(this, RenderStateProperty.Viewport);
	}

	/// <summary>
	/// Saves the viewport and sets another.
	/// </summary>
	public StatePopper PushViewport(IntRect? viewport)
	{
		var popper = PushViewport();
		Viewport = viewport;
		return popper;
	}

	public void PopViewport()
	{
		Viewport = _viewports.Pop();
	}

	/// <summary>
	/// Saves the render target and viewport and draws into another target (null: the window)
	/// with no viewport.
	/// </summary>
	public StatePopper PushRenderTarget(RenderTarget? target)
	{
		_renderTargets.Push(_renderTarget);
		_viewports.Push(_viewport);
		RenderTarget = target;
		Viewport = null;
		return new StatePopper(this, RenderStateProperty.RenderTarget);
	}

	public void PopRenderTarget()
	{
		RenderTarget = _renderTargets.Pop();
		Viewport = _viewports.Pop();
	}
	#endregion

	#region Shader constants
	/// <summary>
	/// Draws with a material: its shader, texture, color, blend mode and constants. Null draws
	/// with the default shader, no texture, white and alpha blending.
	/// </summary>
	public void SetToMaterial(IMaterial? material)
	{
		if(material is null)
		{
			Shader = null;
			Texture = null;
			Color = Color.White;
			TargetBlendMode = TargetBlendMode.AlphaBlend;
			return;
		}

		Shader = material.Shader;
		Texture = material.Texture;
		Color = material.Color;
		TargetBlendMode = material.TargetBlendMode;
		if(material.ShaderConstants is not null)
		{
			SetShaderConstants(material.ShaderConstants);
		}
	}

	/// <summary>
	/// Sets every constant of a collection on the current shader.
	/// </summary>
	public void SetShaderConstants(ShaderConstantCollection constants)
	{
		if(constants is null) throw new ArgumentNullException(nameof(constants));
		foreach(var ((id, type), value) in constants)
		{
			switch(type)
			{
				case ShaderConstantType.Bool: SetBool(id, (bool)value); break;
				case ShaderConstantType.Int: SetInt(id, (int)value); break;
				case ShaderConstantType.Float: SetFloat(id, (float)value); break;
				case ShaderConstantType.Vector2: SetVector2(id, (Vector2)value); break;
				case ShaderConstantType.Vector3: SetVector3(id, (Vector3)value); break;
				case ShaderConstantType.Vector4: SetVector4(id, (Vector4)value); break;
				case ShaderConstantType.Color: SetColor(id, (Color)value); break;
				case ShaderConstantType.Matrix: SetMatrix(id, (Matrix)value); break;
				case ShaderConstantType.Texture: SetTexture(id, (Texture?)value); break;
				default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}
	}

	// Each setter reaches the current shader's constant of that name and type; a shader that does
	// not define it ignores the value.
	public void SetBool(ShaderConstantID id, bool value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Bool, out var sc)) OnCurrentBoolConstantChanged(sc, value);
	}

	public void SetInt(ShaderConstantID id, int value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Int, out var sc)) OnCurrentIntConstantChanged(sc, value);
	}

	public void SetFloat(ShaderConstantID id, float value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Float, out var sc)) OnCurrentFloatConstantChanged(sc, value);
	}

	public void SetVector2(ShaderConstantID id, Vector2 value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Vector2, out var sc)) OnCurrentVector2ConstantChanged(sc, value);
	}

	public void SetVector3(ShaderConstantID id, Vector3 value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Vector3, out var sc)) OnCurrentVector3ConstantChanged(sc, value);
	}

	public void SetVector4(ShaderConstantID id, Vector4 value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Vector4, out var sc)) OnCurrentVector4ConstantChanged(sc, value);
	}

	public void SetColor(ShaderConstantID id, Color value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Color, out var sc)) OnCurrentColorConstantChanged(sc, value);
	}

	public unsafe void SetMatrix(ShaderConstantID id, in Matrix value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Matrix, out var sc))
		{
			Matrix copy = value;
			OnCurrentMatrixConstantChanged(sc, &copy);
		}
	}

	public void SetTexture(ShaderConstantID id, Texture? value)
	{
		if(TryGetCurrentConstant(id, ShaderConstantType.Texture, out var sc)) OnCurrentTextureConstantChanged(sc, value!);
	}

	private bool TryGetCurrentConstant(ShaderConstantID id, ShaderConstantType type, out ShaderConstant sc)
	{
		var shader = _shader ?? DefaultShader;
		if(shader is not null && shader.TryGetConstant(id, type, out var found))
		{
			sc = found;
			return true;
		}

		sc = null!;
		return false;
	}
	#endregion

	#region Platform notifications
	protected abstract void OnStateChanged(RenderStateProperty changedProperty);
	protected abstract void OnCurrentBoolConstantChanged(ShaderConstant curConstant, bool value);
	protected abstract void OnCurrentIntConstantChanged(ShaderConstant curConstant, int value);
	protected abstract void OnCurrentFloatConstantChanged(ShaderConstant curConstant, float value);
	protected abstract void OnCurrentVector2ConstantChanged(ShaderConstant curConstant, Vector2 value);
	protected abstract void OnCurrentVector3ConstantChanged(ShaderConstant curConstant, Vector3 value);
	protected abstract void OnCurrentVector4ConstantChanged(ShaderConstant curConstant, Vector4 value);
	protected abstract void OnCurrentColorConstantChanged(ShaderConstant curConstant, Color value);
	protected abstract unsafe void OnCurrentMatrixConstantChanged(ShaderConstant curConstant, Matrix* value);
	protected abstract void OnCurrentTextureConstantChanged(ShaderConstant curConstant, Texture value);
	#endregion

	private IntVector2 GetScaledViewportSize(float scale)
	{
		var size = CurrentViewportSize;
		return new IntVector2(Math.Max(1, (int)(size.X * scale)), Math.Max(1, (int)(size.Y * scale)));
	}

	public void Dispose()
	{
		Dispose(true);
	}

	protected virtual void Dispose(bool disposing)
	{}
}
