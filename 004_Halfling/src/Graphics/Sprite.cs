using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// A changeable <see cref="ISprite"/>.
/// </summary>
public class Sprite : Material, ISprite
{
	public Rect UVRect { get; set; } = Quad.DefaultUVRect;
	public Color VertexColor { get; set; } = Color.White;
	public Vector2 Size { get; set; }

	public Sprite()
	{}

	/// <summary>
	/// A sprite showing a whole texture at its size (see <see cref="CopySpriteFrom(Texture?)"/>).
	/// </summary>
	public Sprite(Texture? texture)
	{
		CopySpriteFrom(texture);
	}

	public Sprite(Texture? texture, Color vertexColor, Vector2 size, Rect uvRect)
	{
		Texture = texture;
		VertexColor = vertexColor;
		Size = size;
		UVRect = uvRect;
	}

	/// <summary>
	/// A copy of a material, and of the sprite values too when it is a sprite.
	/// </summary>
	public Sprite(IMaterial? material)
		: base(material)
	{
		if(material is ISprite sprite)
		{
			UVRect = sprite.UVRect;
			VertexColor = sprite.VertexColor;
			Size = sprite.Size;
		}
	}

	/// <summary>
	/// Shows the whole of a texture (its source image, without padding) at the texture's size.
	/// A null texture shows plain white at size zero.
	/// </summary>
	public void CopySpriteFrom(Texture? texture)
	{
		Texture = texture;
		if(texture is null)
		{
			UVRect = Quad.DefaultUVRect;
			Size = Vector2.Zero;
		}
		else
		{
			UVRect = texture.SourceUVRect;
			Size = new Vector2(texture.SourceSize.X, texture.SourceSize.Y);
		}
	}
}
