using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// What the graphics device can do.
/// </summary>
public class GraphicsCapabilities
{
	/// <summary>
	/// The largest texture the device takes, in pixels.
	/// </summary>
	public IntVector2 MaxTextureSize { get; }
	/// <summary>
	/// True when textures must be a power of two on each side.
	/// </summary>
	public bool RequiresPowerOf2Textures { get; }

	public GraphicsCapabilities(IntVector2 maxTextureSize, bool requiresPowerOf2Textures)
	{
		MaxTextureSize = maxTextureSize;
		RequiresPowerOf2Textures = requiresPowerOf2Textures;
	}
}
