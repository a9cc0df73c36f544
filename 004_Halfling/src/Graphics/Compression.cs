namespace Halfling.Graphics;

/// <summary>
/// Named compression settings.
/// </summary>
public static class Compression
{
	/// <summary>
	/// No compression.
	/// </summary>
	public const CompressionFormat None = CompressionFormat.None;
	/// <summary>
	/// Compression that keeps a full alpha channel.
	/// </summary>
	public const CompressionFormat FullAlphaFast = CompressionFormat.Dxt5;
}
