using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;

namespace Garvetix.Generators.Textures;

internal partial class SwirlTextureLayer
{
	/// <summary>
	/// A swirl is just its rect: centred on the location, sized by the drawn scale.
	/// </summary>
	protected override Rect GetDecal(Vector2 loc, Vector2 scale, TextureData td, Rand rand)
	{
		return new Rect(loc - scale / 2, scale);
	}

	/// <summary>
	/// Inside the circle the rect holds, each pixel takes the colour from the snapshot at its
	/// place turned about the centre by SwirlAmount radians, fully at the centre and falling to
	/// nothing at the rim as (1 - distance) ^ SwirlExponent. Outside the circle the pixel keeps
	/// its colour.
	/// </summary>
	protected override Color GetDecalColor(Rect decal, float decalU, float decalV, TextureData td, int tdX, int tdY, Rand rand)
	{
		var source = s_copiedData ?? td;
		var offset = new Vector2((decalU - 0.5f) * decal.Width, (decalV - 0.5f) * decal.Height);
		var dist = new Vector2(decalU - 0.5f, decalV - 0.5f).Length * 2;
		if (dist >= 1)
			return source[tdX, tdY, 0];

		var angle = SwirlAmount * Mathx.Pow(1 - dist, SwirlExponent);
		var from = decal.Center + offset.RotateAroundOrigin(angle);
		var size = td.PixelSize;
		var x = Mathx.Wrap((int)Mathx.Floor(from.X), size.X);
		var y = Mathx.Wrap((int)Mathx.Floor(from.Y), size.Y);
		return source[x, y, 0];
	}
}
