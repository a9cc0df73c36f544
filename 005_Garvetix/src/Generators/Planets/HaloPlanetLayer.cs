/*
 * Builds a planet's halo ring layer from editable, serialized rules. The rules class creates the
 * layer. The layer's constructor bakes one noise-driven, colour-shifted texture up front and binds
 * it to a material built from the rules' material. Draw then sets the halo shader constants and
 * draws a single quad. The texture is as wide as the planet's pixel width but always 128 rows
 * tall, and Dispose releases it.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Serialization;
using System;
using Halfling.Developer.Editing;
using Halfling.Generation;

namespace Garvetix.Generators.Planets
{
    internal class HaloPlanetLayer : PlanetLayer
    {
        /// <summary>
        /// Created in the constructor; Dispose sets it to null, so a repeated Dispose skips the
        /// texture.
        /// </summary>
        private Texture _tex;
        private readonly Material _mat;

        /// <summary>
        /// The cast holds because the constructor hands a HaloPlanetLayerRules to the base.
        /// </summary>
        public HaloPlanetLayerRules Rules => (HaloPlanetLayerRules)base.Rules;

        public HaloPlanetLayer(HaloPlanetLayerRules rules, IntVector2D planetPixelSize, Rand rand) : base(rules)
        {
            // Each offset is sampled once per layer and added to every pixel, so the whole halo
            // shifts by the same amount.
            float hueAdd = rand.Single(rules.HueVariance);
            float satAdd = rand.Single(rules.SaturationVariance);
            float valueAdd = rand.Single(rules.ValueVariance);
            float alphaAdd = rand.Single(rules.AlphaVariance);
            var seed = rand.UInt32();
            const int texHeight = 128;
            // Only the width follows the planet; a 256-pixel-wide planet gives a 256 by 128
            // texture.
            planetPixelSize.Y = texHeight;

            using (var tex = new TextureData(planetPixelSize.X, planetPixelSize.Y, 1, TextureFormat.Rgba8))
            {
                for (int x = 0; x < tex.PixelSize.X; x++)
                {
                    // pX runs from 0 to just under 1 across the width, e.g. x = 128 of 256 gives
                    // 0.5; pY does the same over the 128 rows.
                    float pX = (float)x / planetPixelSize.X;
                    for (int y = 0; y < tex.PixelSize.Y; y++)
                    {
                        float pY = (float)y / planetPixelSize.Y;

                        float val = rules.PerlinNoise.GetValue(pX, pY, seed);
                        Color c = rules.GetColorFromValue(val);

                        float h, s, v, a;
                        c.ToHSVA(out h, out s, out v, out a);
                        
                        // Hue wraps around the 0–360 circle, so +20 on a hue of 350 lands near 10,
                        // while the other channels are clamped to 0–1.
                        h = Mathx.Wrap(h + hueAdd, 0, 360);
                        s = Mathx.Clamp01(s + satAdd);
                        v = Mathx.Clamp01(v + valueAdd);
                        a = Mathx.Clamp01(a + alphaAdd);
                        c = Color.FromHSVA(h, s, v, a);

                        tex[x, y, 0] = c.ToIntColor();
                    }
                }

                // U repeats so the noise continues across the horizontal seam, and V clamps at the
                // top and bottom rows.
                tex.Compress(Compression.FullAlphaFast);
                _tex = App.Graphics.Textures.Create(tex, 
                    TextureSampleMode.Point, TextureUVMode.Repeat, TextureUVMode.Clamp);
            }

            // The material is only built after the texture exists, because the baked texture is
            // assigned to it here.
            _mat = new Material(rules.Material);
            _mat.Texture = _tex;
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
            // The quad is enlarged by RadiusScale, so thickness is divided by it: OuterThickness
            // 0.1 with RadiusScale 2 sends 0.05.
            App.Graphics.SetFloat(ShaderConstantIDs.HaloOuterWidth, Rules.OuterThickness / Rules.RadiusScale);
            App.Graphics.SetFloat(ShaderConstantIDs.HaloInnerWidth, Rules.InnerThickness / Rules.RadiusScale);
            App.Graphics.SetFloat(ShaderConstantIDs.HaloAnimateSpeed, Rules.AnimateSpeed);
            App.Graphics.SetFloat(ShaderConstantIDs.Darkness, Rules.Darkness);
            // Keeps the centre and rotation of the planet rect and scales only its size.
            var drawRect = RotRect.CenteredOn(rect.Center, rect.Size * Rules.RadiusScale, rect.Rotation);
            // Tinted by both the rules' ColorScale and the caller's colorScale.
            App.Graphics.Draw(new Quad(drawRect, Rules.ColorScale * colorScale));
        }
    }

    [ReflectiveEditing(Explicit = true), ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Halo")]
    internal class HaloPlanetLayerRules : PlanetLayerRules
    {
        /// <summary>
        /// Starts from the game's default halo material when planet rules are loaded; otherwise it
        /// is null.
        /// </summary>
        [Serialize, Editable]
        public Material Material = GameApp.Rules.Planets != null ? new Material(GameApp.Rules.Planets.DefaultHaloMaterial) : null;

        [Serialize(Optional = true), Editable]
        public float OuterThickness = 0.1f;

        [Serialize(Optional = true), Editable]
        public float InnerThickness = 0.1f;

        [Serialize(Optional = true), Editable]
        public PerlinNoise2D PerlinNoise = new PerlinNoise2D
        {
            GridSize = new Vector2D(0.25f, 0.25f),
            RepeatX = 4,
            RepeatY = 4
        };

        [Serialize(Optional = true), Editable]
        public ColorRamp ColorRamp = new ColorRamp();

        [Serialize(Optional = true), Editable]
        public IntColor ColorScale = IntColor.White;

        /// <summary>
        /// All variance ranges default to 0, so colours are unshifted unless a range is set.
        /// </summary>
        [Serialize(Optional = true), Editable]
        public Range<float> HueVariance = 0;

        [Serialize(Optional = true), Editable]
        public Range<float> SaturationVariance = 0;

        [Serialize(Optional = true), Editable]
        public Range<float> ValueVariance = 0;

        [Serialize(Optional = true), Editable]
        public Range<float> AlphaVariance = 0;

        [Serialize(Optional = true), Editable]
        public float AnimateSpeed = 1;

        /// <summary>
        /// The editor limits Darkness to 0–1 with a slider.
        /// </summary>
        [Serialize(Optional = true), Editable, Ranged(0, 1, HasSlider = true)]
        public float Darkness = 0.9f;
        
        public override PlanetLayer CreatePlanetLayer(IntVector2D planetPixelSize, Rand rand)
        {
            return new HaloPlanetLayer(this, planetPixelSize, rand);
        }

        /// <summary>
        /// Maps a noise value to a colour through ColorRamp; the result does not depend on
        /// position.
        /// </summary>
        public IntColor GetColorFromValue(float val)
        {
            return ColorRamp.GetColor(val);
        }
    }
}
