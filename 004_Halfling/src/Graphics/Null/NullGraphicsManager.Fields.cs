using System;

using Halfling.Geometry;
using Halfling.Graphics.Text;

namespace Halfling.Graphics.Null;

// The factories of NullGraphicsManager (set by its constructor), and the fields, constructors
// and plain properties of the Null texture and render target, whose other members are in
// NullGraphicsManager.cs.
public partial class NullGraphicsManager
{
	public override TextureFactory Textures { get; }
	public override ShaderFactory Shaders { get; }
	public override FontFactory Fonts { get; }
	public override GraphicsCapabilities Capabilities { get; }

	private partial class NullTexture
	{
		private readonly NullGraphicsManager _gfx;
		/// <summary>
		/// The pixels, kept in memory so they read back as written.
		/// </summary>
		private readonly TextureData _data;

		public override TextureSampleMode SampleMode { get; set; }
		public override TextureUVMode UMode { get; set; }
		public override TextureUVMode VMode { get; set; }
		public override string? DebugName { get; set; }

		/// <param name="ownsData">True takes <paramref name="data"/> over; false copies it, so the
		/// caller (or another texture) keeps its own.</param>
		public NullTexture(NullGraphicsManager gfx, TextureData data, bool ownsData, CreationParameters createParams, PerformanceMode perfMode, IntVector2 sourceSize)
			: base(createParams, perfMode, sourceSize)
		{
			_gfx = gfx ?? throw new ArgumentNullException(nameof(gfx));
			if(data is null) throw new ArgumentNullException(nameof(data));
			_data = ownsData ? data : data.Clone();
		}

		/// <summary>
		/// There is no device to upload to.
		/// </summary>
		public override void UploadHint()
		{} //Nothing to do.
	}

	private partial class NullRenderTarget
	{
		private readonly NullGraphicsManager _gfx;
		private readonly IntVector2 _size;
		private readonly bool _depthStencil;
		private readonly int _mipLevels;

		public override IntVector2 ActualSize => _size;
		public override int MipLevels => _mipLevels;
		public override bool HasDepthStencil => _depthStencil;
		public override TextureSampleMode SampleMode { get; set; } = TextureSampleMode.Linear;
		public override TextureUVMode UMode { get; set; }
		public override TextureUVMode VMode { get; set; }
		public override string DebugName { get; set; } = "";

		public NullRenderTarget(NullGraphicsManager gfx, IntVector2 size, bool depthStencil, int mipLevels)
			: base(size)
		{
			if(size.X <= 0 || size.Y <= 0) throw new ArgumentOutOfRangeException(nameof(size));
			_gfx = gfx ?? throw new ArgumentNullException(nameof(gfx));
			_size = size;
			_depthStencil = depthStencil;
			_mipLevels = mipLevels;
		}
	}
}
