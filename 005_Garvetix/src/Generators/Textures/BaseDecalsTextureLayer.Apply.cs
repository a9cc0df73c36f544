using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;

namespace Garvetix.Generators.Textures;

internal abstract partial class BaseDecalsTextureLayer<TDecal>
{
	/// <summary>
	/// Puts one decal centred on <paramref name="loc"/>: its size in pixels is drawn between
	/// MinScale and MaxScale, and every pixel it covers takes the decal's colour at that place
	/// (u and v run 0 to 1 across the decal). Pixels past an edge wrap round where WrapX or WrapY
	/// is set and are left out otherwise.
	/// </summary>
	protected virtual void ApplyDecal(Rand rand, TextureData td, UnmanagedFast2DArray<byte> clippingMask, Vector2 loc)
	{
		var scale = new Vector2(rand.Single(MinScale.X, MaxScale.X), rand.Single(MinScale.Y, MaxScale.Y));
		if (scale.X <= 0 || scale.Y <= 0)
			return;

		var decal = GetDecal(loc, scale, td, rand);
		var size = td.PixelSize;
		var left = loc.X - scale.X / 2;
		var top = loc.Y - scale.Y / 2;

		for (var py = (int)Mathx.Floor(top); py < (int)Mathx.Ceiling(top + scale.Y); ++py)
		{
			var y = py;
			if (y < 0 || y >= size.Y)
			{
				if (!WrapY)
					continue;
				y = Mathx.Wrap(y, size.Y);
			}
			var v = (py + 0.5f - top) / scale.Y;
			if (v < 0 || v > 1)
				continue;

			for (var px = (int)Mathx.Floor(left); px < (int)Mathx.Ceiling(left + scale.X); ++px)
			{
				var x = px;
				if (x < 0 || x >= size.X)
				{
					if (!WrapX)
						continue;
					x = Mathx.Wrap(x, size.X);
				}
				var u = (px + 0.5f - left) / scale.X;
				if (u < 0 || u > 1)
					continue;

				ApplyColor(GetDecalColor(decal, u, v, td, x, y, rand), td, clippingMask, x, y);
			}
		}
	}
}
