using Halfling;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Random;

namespace Garvetix.Generators.Textures
{
    internal abstract partial class BaseDecalsHeightMapLayer<TDecal>
    {
        /// <summary>
        /// Like the texture decals: one decal centred on <paramref name="loc"/>, its size in cells
        /// drawn between MinScale and MaxScale, each covered cell blended with the decal's height
        /// there (through ApplyValue); cells past an edge wrap where WrapX or WrapY is set.
        /// </summary>
        protected virtual void ApplyDecal(Rand rand, Fast2DArray<float> heightmap, Vector2 loc)
        {
            var scale = new Vector2(rand.Single(MinScale.X, MaxScale.X), rand.Single(MinScale.Y, MaxScale.Y));
            if (scale.X <= 0 || scale.Y <= 0)
                return;

            var decal = GetDecal(loc, scale, heightmap, rand);
            var left = loc.X - scale.X / 2;
            var top = loc.Y - scale.Y / 2;

            for (var py = (int)Mathx.Floor(top); py < (int)Mathx.Ceiling(top + scale.Y); ++py)
            {
                var y = py;
                if (y < 0 || y >= heightmap.Height)
                {
                    if (!WrapY)
                        continue;
                    y = Mathx.Wrap(y, heightmap.Height);
                }
                var v = (py + 0.5f - top) / scale.Y;
                if (v < 0 || v > 1)
                    continue;

                for (var px = (int)Mathx.Floor(left); px < (int)Mathx.Ceiling(left + scale.X); ++px)
                {
                    var x = px;
                    if (x < 0 || x >= heightmap.Width)
                    {
                        if (!WrapX)
                            continue;
                        x = Mathx.Wrap(x, heightmap.Width);
                    }
                    var u = (px + 0.5f - left) / scale.X;
                    if (u < 0 || u > 1)
                        continue;

                    ApplyValue(GetDecalHeight(decal, u, v, heightmap, x, y, rand), heightmap, x, y);
                }
            }
        }
    }
}
