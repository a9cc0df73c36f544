namespace Halfling.Graphics;

/// <summary>
/// How <see cref="TextureData.Compress"/> stores pixels.
/// </summary>
public enum CompressionFormat
{
	/// <summary>
	/// Uncompressed, <see cref="TextureFormat.Color"/>.
	/// </summary>
	None,
	/// <summary>
	/// <see cref="TextureFormat.Dxt1"/>: 4 bits a pixel, opaque.
	/// </summary>
	Dxt1,
	/// <summary>
	/// <see cref="TextureFormat.Dxt5"/>: 8 bits a pixel, with smooth alpha.
	/// </summary>
	Dxt5,

	NoCompression = None,
}
