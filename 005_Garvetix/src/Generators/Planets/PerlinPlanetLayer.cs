/*
 * Builds a planet surface layer from editable, serialized rules. The layer's constructor bakes a
 * noise texture twice the planet's pixel width, colouring each pixel from its noise value and its
 * latitude. It then shifts each pixel by random HSVA offsets and binds the texture to a material.
 * A per-layer rotation speed is also sampled. Draw adds that speed to the caller's rotation speed
 * and draws one quad scaled by RadiusScale.
 */
using Halfling.Geometry;
using Halfling.Generation;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Serialization;
using System;
using Halfling.Developer.Editing;

namespace Garvetix.Generators.Planets
{
    internal class PerlinPlanetLayer : PlanetLayer
    {
        private Texture _tex;
        private readonly Material _mat;
        /// <summary>
        /// Sampled once from LayerRotSpeed and added to the planet's rotSpeed on every draw.
        /// </summary>
        private readonly float _layerRotSpeed;

        public PerlinPlanetLayerRules Rules => (PerlinPlanetLayerRules)base.Rules;

        public PerlinPlanetLayer(PerlinPlanetLayerRules rules, IntVector2D planetPixelSize, Rand rand) : base(rules)
        {
            // Offsets, seed and rotation speed are taken from rand in this order.
            float hueAdd = rand.Single(rules.HueVariance);
            float satAdd = rand.Single(rules.SaturationVariance);
            float valueAdd = rand.Single(rules.ValueVariance);
            float alphaAdd = rand.Single(rules.AlphaVariance);
            var seed = rand.UInt32();

            // The doubled width gives a strip twice as wide as tall, e.g. a 64 by 64 planet gives
            // a 128 by 64 texture.
            using (var tex = new TextureData(planetPixelSize.X * 2, planetPixelSize.Y, 1, TextureFormat.Rgba8))
            {
                for (int x = 0; x < tex.PixelSize.X; x++)
                {
                    // pX is divided by the planet width, not the texture width, so it runs from 0
                    // to just under 2.
                    float pX = (float)x / planetPixelSize.X;
                    for (int y = 0; y < tex.PixelSize.Y; y++)
                    {
                        float pY = (float)y / planetPixelSize.Y;

                        float val = rules.PerlinNoise.GetValue(pX, pY, seed);
                        // pY is passed on so the colour can vary by latitude.
                        Color c = rules.GetColorFromValue(val, pY);

                        float h, s, v, a;
                        c.ToHSVA(out h, out s, out v, out a);
                        
                        // Hue wraps around 0–360; the other channels clamp to 0–1.
                        h = Mathx.Wrap(h + hueAdd, 0, 360);
                        s = Mathx.Clamp01(s + satAdd);
                        v = Mathx.Clamp01(v + valueAdd);
                        a = Mathx.Clamp01(a + alphaAdd);
                        c = Color.FromHSVA(h, s, v, a);

                        tex[x, y, 0] = c.ToIntColor();
                    }
                }

                tex.Compress(Compression.FullAlphaFast);
                // U repeats across the horizontal seam and V clamps at the poles.
                _tex = App.Graphics.Textures.Create(tex, 
                    TextureSampleMode.Point, TextureUVMode.Repeat, TextureUVMode.Clamp);

                _mat = new Material(rules.Material);
                _mat.Texture = _tex;
                // Drawn after the seed, so it is the sixth value taken from rand.
                _layerRotSpeed = rand.Single(rules.LayerRotSpeed);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _tex?.Dispose();
            _tex = null;
        }

        public override void Draw(RotRect rect, float rotSpeed, Color colorScale)
        {
            App.Graphics.SetToMaterial(_mat);
            // The layer's own speed is added to the planet's, e.g. 0.1 plus 0.5 sends 0.6.
            App.Graphics.SetFloat(ShaderConstantIDs.RotSpeed, _layerRotSpeed + rotSpeed);
            App.Graphics.SetFloat(ShaderConstantIDs.Darkness, Rules.Darkness);
            var drawRect = RotRect.CenteredOn(rect.Center, rect.Size * Rules.RadiusScale, rect.Rotation);
            // Unlike the halo layer, only the caller's colorScale tints the quad.
            App.Graphics.Draw(new Quad(drawRect, colorScale));
        }
    }

    [ReflectiveEditing(Explicit = true), ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Perlin")]
    internal class PerlinPlanetLayerRules : PlanetLayerRules
    {
        [Serialize, Editable]
        public Material Material = GameApp.Rules.Planets != null ? new Material(GameApp.Rules.Planets.DefaultPerlinMaterial) : null;

        [Serialize(Optional = true), Editable]
        public PerlinNoise2D PerlinNoise = new PerlinNoise2D
        {
            GridSize = new Vector2D(0.25f, 0.25f),
            RepeatX = 8
        };
        
        /// <summary>
        /// A PoleEffect of 0 leaves the noise value untouched at every latitude.
        /// </summary>
        [Serialize(Optional = true), Editable]
        public float PoleEffect;

        [Serialize(Optional = true), Editable]
        public float PoleEffectLatitudeExponent = 1;
        
        [Serialize(Optional = true), Editable]
        public ColorRamp ColorRamp = new ColorRamp();

        /// <summary>
        /// When false, LatitudeRampExponent and LatitudeColorRamp are ignored.
        /// </summary>
        [Serialize(Optional = true), Editable]
        public bool UseLatitudeRamp = false;

        [Serialize(Optional = true), Editable]
        public float LatitudeRampExponent = 1;

        [Serialize(Optional = true), Editable]
        public ColorRamp LatitudeColorRamp = new ColorRamp();

        [Serialize(Optional = true), Editable]
        public Range<float> HueVariance = 0;

        [Serialize(Optional = true), Editable]
        public Range<float> SaturationVariance = 0;

        [Serialize(Optional = true), Editable]
        public Range<float> ValueVariance = 0;

        [Serialize(Optional = true), Editable]
        public Range<float> AlphaVariance = 0;

        /// <summary>
        /// Defaults to 0, so the layer turns only with the planet.
        /// </summary>
        [Serialize(Optional = true), Editable]
        public Range<float> LayerRotSpeed = 0;

        [Serialize(Optional = true), Editable, Ranged(0, 1, HasSlider = true)]
        public float Darkness = 0.9f;
        
        public override PlanetLayer CreatePlanetLayer(IntVector2D planetPixelSize, Rand rand)
        {
            return new PerlinPlanetLayer(this, planetPixelSize, rand);
        }

        /// <summary>
        /// Latitude is 0 on the middle row (y = 0.5) and 1 on the top and bottom rows. y = 0.75
        /// gives latitude 0.5, and with exponent 2 and PoleEffect 0.4 the ramp is read at val +
        /// 0.1.
        /// </summary>
        public IntColor GetColorFromValue(float val, float y)
        {
            float latitude = Mathx.Abs((y * 2) - 1);
            float poleVal = Mathx.Pow(latitude, PoleEffectLatitudeExponent) * PoleEffect;
            var poleColor = ColorRamp.GetColor(val + poleVal);
            // Blends towards the latitude ramp by latitude raised to LatitudeRampExponent: the
            // middle row is fully the pole colour, the edge rows fully the latitude colour. The
            // latitude ramp reads val without the pole offset.
            if(UseLatitudeRamp)
            {
                var latClr = LatitudeColorRamp.GetColor(val);
                var latTrans = Mathx.Pow(latitude, LatitudeRampExponent);
                poleColor = IntColor.Lerp(poleColor, latClr, latTrans);
            }

            return poleColor;
        }
    }
}
