/*
 * Supplies a graphics backend that accepts every call but draws nothing. Draw, clear, copy and
 * state-change overrides are empty. Textures, render targets, arrays, fonts and shaders are backed
 * only by CPU memory or fixed answers, so code that reads sizes, pixels or glyph metrics still
 * gets usable values. The constructor sets the capabilities and the texture, shader and font
 * factories, then calls InitDefaultShader. Each nested factory holds this manager, so the objects
 * it makes report it as their graphics manager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.IO;
using Halfling.Windows;

namespace Halfling.Graphics.Null;

public partial class NullGraphicsManager : GraphicsManager
{
	#region Fields
	#region NullTexture (class)
	private partial class NullTexture : Texture
	{
		/// <summary>
		/// Pixel access goes straight to the backing TextureData, so reads and writes are plain
		/// memory operations.
		/// </summary>
		public override IntColor this[int x, int y, int mipLevel = 0]
		{
			get => _data[x, y, mipLevel];
			set => _data[x, y, mipLevel] = value;
		}

		/// <summary>
		/// A missing data object reports a zero size instead of throwing.
		/// </summary>
		public override IntVector2 ActualSize => _data?.PixelSize ?? IntVector2.Zero;
		public override int MipLevels => _data.MipLevels;

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Disposes the backing data together with the texture.
			_data.Dispose();
		}

		~NullTexture()
		{
			Dispose(false); //Kind of pointless, but hey, you never know when a clever user might choose to override a Disposable method, FOOL!
		}

		public override Texture Clone(PerformanceMode perfMode)
		{
			// The clone is built on the same data object, passed with ownsData false, and keeps
			// this texture's creation parameters and source size.
			return new NullTexture(_gfx, _data, false, CreateParams, perfMode, SourceSize);
		}

		public override unsafe nint GetUnsafeTempPointer(int mipLevel, out int strideBytes, bool readOnly)
		{
			strideBytes = GetMipLevelSize(mipLevel).X * sizeof(IntColor);

			// The pointer and stride returned are the ones TextureData reports for the requested
			// level.
			_data.GetMipLevelData(mipLevel, out var ptr, out var size, out int _, out strideBytes);
			return ptr;
		}

		public override IntVector2 GetMipLevelSize(int mipLevel)
		{
			// Only the level's pixel size is taken from the data; the other outputs are discarded.
			_data.GetMipLevelData(mipLevel, out var _, out var size, out int _, out int _);
			return size;
		}

		protected override GraphicsManager GetGraphicsManager() => _gfx;
	}
	#endregion

	#region NullTextureFactory (class)
	private class NullTextureFactory : TextureFactory
	{
		private readonly NullGraphicsManager _gfx;

		public NullTextureFactory(NullGraphicsManager gfx)
		{
			_gfx = gfx;
		}

		protected override Texture CreateTexture(TextureData data, bool ownsData, Texture.CreationParameters createParams, TextureSampleMode sampleMode, TextureUVMode uMode,
			TextureUVMode vMode, PerformanceMode perfMode, IntVector2 sourceSize)
		{
			// Sampling and wrap modes are only stored on the texture, since no draw call here ever
			// samples it.
			var tex = new NullTexture(_gfx, data, ownsData, createParams, perfMode, sourceSize)
			{
				SampleMode = sampleMode,
				UMode = uMode,
				VMode = vMode
			};

			return tex;
		}

		/// <summary>
		/// Reports no power-of-two requirement to the base factory.
		/// </summary>
		protected override bool RequirePow2Textures() => false;
	}
	#endregion

	#region NullRenderTarget (class)
	private partial class NullRenderTarget : RenderTarget
	{
		/// <summary>
		/// Mip generation, depth-stencil linking and copies are empty because nothing is ever
		/// rendered into the target.
		/// </summary>
		public override void GenerateMipLevels()
		{} //Nothing to do.

		public override void LinkDepthStencilTo(RenderTarget target)
		{} //Nothing to do.

		public override void LinkDepthStencilToBackBuffer()
		{} //Nothing to do.

		/// <summary>
		/// Nothing is ever drawn, so the target's pixels are a blank (zeroed) block the size of the
		/// target (level 0, so every mip level fits), made on first access and freed on Dispose.
		/// </summary>
		private nint _pixels;

		/// <summary>
		/// The stride follows the requested level, while the pointer is the same block for every
		/// level. For example, a level 64 pixels wide gives 64 * sizeof(IntColor) bytes per row.
		/// </summary>
		public override unsafe nint GetUnsafeTempPointer(int mipLevel, out int strideBytes, bool readOnly)
		{
			// GetMipLevelSize validates mipLevel first, so an out-of-range level throws before any
			// memory is allocated.
			var size = GetMipLevelSize(mipLevel);
			strideBytes = size.X * sizeof(IntColor);
			if(_pixels == 0)
				_pixels = (nint)NativeMemory.AllocZeroed((nuint)(ActualSize.X * ActualSize.Y * sizeof(IntColor)));
			return _pixels;
		}

		protected override unsafe void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// NativeMemory.Free does nothing for a zero pointer, and resetting _pixels keeps a
			// second Dispose from freeing the block twice.
			NativeMemory.Free((void*)_pixels);
			_pixels = 0;
		}

		public override void CopyTo(RenderTarget target, IntRect sourceRect, IntVector2 destLoc, bool copyRgba = true, bool copyDepthStencil = false)
		{} //Nothing to do.

		public override IntVector2 GetMipLevelSize(int mipLevel)
		{
			// Valid levels run from 0 to MipLevels - 1; this check also guards
			// GetUnsafeTempPointer.
			if(mipLevel < 0 || mipLevel >= MipLevels) throw new ArgumentOutOfRangeException(nameof(mipLevel));
			return TextureData.CalculateMipmapLevelSize(ActualSize, mipLevel);
		}

		protected override GraphicsManager GetGraphicsManager() => _gfx;
	}
	#endregion

	#region NullFont (class)
	private class NullFont : Font
	{
		public NullFont(NullGraphicsManager gfx)
			: base()
		{
			// The font holds a 1x1 static texture, so code that expects a font texture gets a real
			// object.
			Texture = gfx.Textures.Create(IntVector2.One, 1, TextureSampleMode.Linear, TextureUVMode.Clamp, TextureUVMode.Clamp, PerformanceMode.Static);
		}

		protected override void Dispose(bool disposing)
		{
			// Frees the placeholder texture made in the constructor.
			Texture.Dispose();
		}

		public override void PreloadCharacters(IEnumerable<char> chars, int pixelSize, FontStyle style)
		{} //Nothing to do!

		/// <summary>
		/// Every character reports a square of pixelSize (16 x 16 by default) with an empty UV
		/// rectangle and zero padding and offset.
		/// </summary>
		public override void GetCharacterInfo(int pass, char c, out Rect uvRect, out IntVector2 baseSize, out GlyphPadding effectPadding, out IntVector2 offset, int pixelSize = 16, FontStyle style = FontStyle.Regular)
		{
			uvRect = default;
			baseSize = new IntVector2(pixelSize, pixelSize);
			effectPadding = default;
			offset = default;
		}

		public override int GetKerningValue(int pass, char? c1, char c2, int pixelSize = 16, FontStyle style = FontStyle.Regular)
		{
			return 0;
		}

		/// <summary>
		/// Line height equals pixelSize, matching the square glyph size reported above.
		/// </summary>
		public override int GetLineHeight(int pixelSize = 16, FontStyle style = FontStyle.Regular)
		{
			return pixelSize;
		}
	}
	#endregion

	#region NullFontFactory (class)
	private class NullFontFactory : FontFactory
	{
		private readonly NullGraphicsManager _gfx;

		public NullFontFactory(NullGraphicsManager gfx)
		{
			if(gfx is null) throw new ArgumentNullException(nameof(gfx));
			_gfx = gfx;
		}

		/// <summary>
		/// The file path is ignored; each load returns a new placeholder font with its own 1x1
		/// texture.
		/// </summary>
		protected override Font LoadImpl(string filepath)
		{
			return new NullFont(_gfx);
		}

		protected override Font CreateGenericImpl()
		{
			return new NullFont(_gfx);
		}
	}
	#endregion

	#region NullGraphicsArray (class)
	private unsafe class NullGraphicsArray<T> : GraphicsArray<T> where T : unmanaged
	{
		/// <summary>
		/// Aligned native memory holding _size elements, outside the garbage collector, so it is
		/// released only by Dispose or the finalizer.
		/// </summary>
		private T* _data;
		private int _size;

		public override T this[int i]
		{
			get => _data[i];
			set => _data[i] = value;
		}

		public override int Size => _size;

		/// <summary>
		/// The largest power of two dividing the element size (AlignedAlloc takes only powers of
		/// two; a 144-byte Quad is aligned to 16).
		/// </summary>
		private static nuint Alignment => (nuint)(sizeof(T) & -sizeof(T));

		public NullGraphicsArray(int size, PerformanceMode perfMode)
			: base(perfMode)
		{
			_size = size;
			// Allocates size * sizeof(T) bytes, which start uninitialized. For a 12-byte T,
			// Alignment is 12 & -12 = 4.
			_data = (T*)NativeMemory.AlignedAlloc((nuint)(size * sizeof(T)), Alignment);
		}

		~NullGraphicsArray()
		{
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// AlignedFree ignores a null pointer, and nulling _data afterwards makes repeated
			// Dispose calls harmless.
			NativeMemory.AlignedFree(_data);
			_data = null;

			//Doesn't hurt to needlessly call this, as this class does adhere to the IDisposable pattern proper,
			//but the annoying optimization compiler will be unhappy unless this call is here...for whatever reason...
			GC.SuppressFinalize(this);
		}

		public override void Resize(int size, bool keepData = true)
		{
			// With keepData, AlignedRealloc keeps the first min(old, new) elements and may move
			// the block, so pointers taken earlier from GetUnsafeTempPointer become invalid.
			// Otherwise the old block is freed and a fresh uninitialized one is allocated.
			if(keepData)
			{
				uint newSize = (uint)(size * sizeof(T));
				_data = (T*)NativeMemory.AlignedRealloc(_data, newSize, Alignment);
			}
			else
			{
				NativeMemory.AlignedFree(_data);
				_data = (T*)NativeMemory.AlignedAlloc((nuint)(size * sizeof(T)), Alignment);
			}

			_size = size;
		}

		public override T* GetUnsafeTempPointer(bool readOnly)
		{
			// Returns the live buffer itself; readOnly has no effect here.
			return _data;
		}
	}
	#endregion

	#region NullShader (class)
	private class NullShader : Shader
	{
		/// <summary>
		/// Every null shader shares one empty, read-only constant list.
		/// </summary>
		public override IReadOnlyList<ShaderConstant> Constants => s_constants;
		public override string DebugName { get; set; } = "";
		private static readonly ReadOnlyCollection<ShaderConstant> s_constants = new(Array.Empty<ShaderConstant>());

		private readonly NullGraphicsManager _gfx;

		public NullShader(NullGraphicsManager gfx, AbsolutePath filepath, string vertexEntryPoint, string pixelEntryPoint)
			: base(new CreationParameters(filepath, vertexEntryPoint, pixelEntryPoint))
		{
			_gfx = gfx;
		}

		public override ShaderConstant GetConstant(ShaderConstantID id, ShaderConstantType type)
		{
			// No constant ever exists, so strict lookup always throws; TryGetConstant and
			// DefinesConstant give the non-throwing answer.
			throw new KeyNotFoundException();
		}

		public override bool TryGetConstant(ShaderConstantID id, ShaderConstantType type, out ShaderConstant? sc)
		{
			sc = null;
			return false;
		}

		public override bool DefinesConstant(ShaderConstantID id, ShaderConstantType type)
		{
			return false;
		}

		protected override GraphicsManager GetGraphicsManager() => _gfx;
	}
	#endregion

	#region NullShaderFactory (class)
	private class NullShaderFactory : ShaderFactory
	{
		private readonly NullGraphicsManager _gfx;

		public NullShaderFactory(NullGraphicsManager gfx)
		{
			_gfx = gfx;
		}

		protected override Shader LoadShader(AbsolutePath filepath, string vertexEntryPoint, string pixelEntryPoint)
		{
			return new NullShader(_gfx, filepath, vertexEntryPoint, pixelEntryPoint);
		}

		protected override Shader CreateShader(byte[] textBytes, string vertexEntryPoint, string pixelEntryPoint)
		{
			// Shaders built from source bytes get no file path, and the bytes themselves are not
			// read.
			return new NullShader(_gfx, null!, vertexEntryPoint, pixelEntryPoint);
		}
	}
	#endregion
	#endregion

	#region Properties
	/// <summary>
	/// Reports that it can render even though every draw call is a no-op, so it presents itself as
	/// a working renderer.
	/// </summary>
	public override bool CanRender => true;
	#endregion

	#region Methods
	public NullGraphicsManager(Window win)
		: base(win)
	{
		// Capabilities are fixed values here rather than queried from a device.
		Capabilities = new GraphicsCapabilities(new IntVector2(8192, 8192), false);
		Textures = new NullTextureFactory(this);
		Shaders = new NullShaderFactory(this);
		Fonts = new NullFontFactory(this);

		InitDefaultShader();
	}

	/// <summary>
	/// Starting a frame does no work; it only returns the shared _drawEnder.
	/// </summary>
	public override DrawEnder BeginDraw() => _drawEnder;
	public override void EndDraw()
	{} //Nothing to do.

	/// <summary>
	/// Every draw overload discards its input.
	/// </summary>
	public override void Draw<T>(in T primitive)
	{} //Nothing to do.
	public override void Draw<T>(GraphicsArray<T> array, int start, int count)
	{} //Nothing to do.
	public override void DrawInterleaved<T1, T2>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, int start, int count)
	{} //Nothing to do.
	public override void DrawInterleaved<T1, T2, T3>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, int start, int count)
	{} //Nothing to do.
	public override void DrawInterleaved<T1, T2, T3, T4>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, int start, int count)
	{} //Nothing to do.
	public override void DrawInterleaved<T1, T2, T3, T4, T5>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, int start, int count)
	{} //Nothing to do.
	public override void DrawInterleaved<T1, T2, T3, T4, T5, T6>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, int start, int count)
	{} //Nothing to do.
	public override void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, GraphicsArray<T7> array7, int start, int count)
	{} //Nothing to do.
	public override void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7, T8>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, GraphicsArray<T7> array7, GraphicsArray<T8> array8, int start, int count)
	{} //Nothing to do.

	public override void Clear(Color? color, float? depth, byte? stencil)
	{} //Nothing to do.

	public override RenderTarget CreateRenderTarget(IntVector2 size, bool depthStencil = false, int mipLevels = 1)
	{
		// A mipLevels of 0 asks for the full chain and is replaced by the maximum for the size;
		// any value above that maximum throws first.
		int maxMips = TextureData.CalculateMaxMipmapLevels(size);
		if(mipLevels > maxMips) throw new ArgumentOutOfRangeException(nameof(mipLevels), "mipLevels is greater than the maximum number of mipmap levels for the given pixel size.");
		if(mipLevels == 0) mipLevels = maxMips;

		return new NullRenderTarget(this, size, depthStencil, mipLevels);
	}

	public override GraphicsArray<T> CreateGraphicsArray<T>(int size, PerformanceMode perfMode)
	{
		return new NullGraphicsArray<T>(size, perfMode);
	}

	public override GraphicsArray<T> CreateGraphicsArray<T>(T[] initData, PerformanceMode perfMode)
	{
		return new NullGraphicsArray<T>(initData.Length, perfMode);
	}

	public override TextureData GetLastFrameScreenShot()
	{
		// No frame is ever rendered, so both screenshot methods throw NotSupportedException.
		throw new NotSupportedException();
	}

	public override Task<TextureData> GetEndOfFrameScreenShot()
	{
		throw new NotSupportedException();
	}

	public override void CopyBackBufferTo(RenderTarget target, IntRect sourceRect, IntVector2 destLoc, bool copyRgba = true, bool copyDepthStencil = false)
	{} //Nothing to do.

	public override string GetDebugText()
	{
		// Debug text is just the backend's type name.
		return GetType().Name;
	}

	/// <summary>
	/// State and shader-constant changes are accepted and ignored, since there is no pipeline to
	/// update.
	/// </summary>
	protected override void OnStateChanged(RenderStateProperty changedProperty)
	{} //Nothing to do.
	protected override void OnCurrentBoolConstantChanged(ShaderConstant curConstant, bool value)
	{} //Nothing to do.
	protected override void OnCurrentIntConstantChanged(ShaderConstant curConstant, int value)
	{} //Nothing to do.
	protected override void OnCurrentFloatConstantChanged(ShaderConstant curConstant, float value)
	{} //Nothing to do.
	protected override void OnCurrentVector2ConstantChanged(ShaderConstant curConstant, Vector2 value)
	{} //Nothing to do.
	protected override void OnCurrentVector3ConstantChanged(ShaderConstant curConstant, Vector3 value)
	{} //Nothing to do.
	protected override void OnCurrentVector4ConstantChanged(ShaderConstant curConstant, Vector4 value)
	{} //Nothing to do.
	protected override void OnCurrentColorConstantChanged(ShaderConstant curConstant, Color value)
	{} //Nothing to do.
	protected override unsafe void OnCurrentMatrixConstantChanged(ShaderConstant curConstant, Matrix* value)
	{} //Nothing to do.
	protected override void OnCurrentTextureConstantChanged(ShaderConstant curConstant, Texture value)
	{} //Nothing to do.
	#endregion
}
