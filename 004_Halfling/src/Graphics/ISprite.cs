using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// A material showing a part of its texture: an image to draw.
/// </summary>
public interface ISprite : IMaterial
{
	/// <summary>
	/// The part of the texture shown.
	/// </summary>
	Rect UVRect { get; }
	/// <summary>
	/// The color of the vertices drawn, multiplied with the texture.
	/// </summary>
	Color VertexColor { get; }
	/// <summary>
	/// The size the sprite is drawn at by default.
	/// </summary>
	Vector2 Size { get; }
}
