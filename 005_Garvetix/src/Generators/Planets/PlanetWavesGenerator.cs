/*
 * Builds and draws an animated waves layer for a planet. PlanetWavesGeneratorLayerRules holds the
 * editable settings and creates a PlanetWavesGeneratorLayer. That layer generates one colour
 * texture and a set of normal textures once, at construction. At draw time SetMaterial picks two
 * consecutive normal textures from the elapsed time and passes blend weights to the shader, and
 * UnsetMaterial clears those texture slots again.
 */
using Garvetix.Generators.Textures;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Timing;
using static Halfling.App;

#pragma warning disable CS0169

namespace Garvetix.Generators.Planets
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "WavesGenerator")]
    [ReflectiveEditing(Explicit = true)]
    internal class PlanetWavesGeneratorLayerRules : PlanetLayerRules
    {
        [Serialize(ReadContentOnly = true, Optional = true), Editable]
        public TextureGenerator Generator { get; } = new();

        [Serialize(ReadContentOnly = true, Optional = true), Editable]
        public List<TextureGenerator> NormalsGenerators { get; } = new();

        [Serialize(Optional = true), Editable]
        public float Interval = 1f;

        [Serialize, Editable]
        public Material Material { get; set; } = GameApp.Rules.Planets != null
            ? new(GameApp.Rules.Planets.DefaultWavesMaterial)
            : null;

        /// <summary>
        /// Defaults: linear sampling on the main generator, plus two normal-map generators with the
        /// same base colour, so a fresh layer has two frames to blend between.
        /// </summary>
        public PlanetWavesGeneratorLayerRules()
        {
            Generator.SampleMode = TextureSampleMode.Linear;

            var normals1 = new TextureGenerator { SampleMode = TextureSampleMode.Linear, BaseColor = new IntColor(127, 127, 255, 255) };
            NormalsGenerators.Add(normals1);

            var normals2 = new TextureGenerator { SampleMode = TextureSampleMode.Linear, BaseColor = new IntColor(127, 127, 255, 255) };
            NormalsGenerators.Add(normals2);
        }

        protected override PlanetLayer CreatePlanetLayerImpl(IntVector2 planetPixelSize, uint seed, IDictionary<string, Fast2DArray<float>> heightmaps, CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
        {
            // The wave textures are made twice as wide as the planet's pixel size, with the same
            // height; for example, 64 by 32 becomes 128 by 32.
            planetPixelSize.X *= 2;
            return new PlanetWavesGeneratorLayer(this, planetPixelSize, seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode);
        }
    }

    internal class PlanetWavesGeneratorLayer : PlanetLayer
    {
        protected Texture _tex;
        protected readonly Texture[] _normals;

        public new PlanetWavesGeneratorLayerRules Rules => (PlanetWavesGeneratorLayerRules)base.Rules;

        public PlanetWavesGeneratorLayer(PlanetWavesGeneratorLayerRules rules, IntVector2 textureSize, uint seed, IDictionary<string, Fast2DArray<float>> heightmaps, CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
            : base(rules, seed)
        {
            // A generator with no layers gets a 1 by 1 texture instead of the full size.
            IntVector2 sizeForGen = rules.Generator.Layers.Count > 0 ? textureSize : IntVector2.One;
            _tex = rules.Generator.Generate(sizeForGen, seed, cancellationToken, multiThreaded, mipCount: 1, heightmaps: heightmaps);
            // On cancellation the constructor returns early, leaving _normals null or partly
            // filled; Dispose checks for both cases.
            if (cancellationToken.IsCancellationRequested)
                return;

            // Wrap mode lets the horizontal texture coordinate run past the edge and repeat.
            _tex.UMode = TextureUVMode.Wrap;

            _normals = new Texture[rules.NormalsGenerators.Count];
            for (int i = 0; i < rules.NormalsGenerators.Count; i++)
            {
                var gen = rules.NormalsGenerators[i];
                var sizeForGenNormal = gen.Layers.Count > 0 ? textureSize : IntVector2.One;
                _normals[i] = gen.Generate(sizeForGenNormal, seed, cancellationToken, multiThreaded, mipCount: 1, heightmaps: heightmaps);
                if (cancellationToken.IsCancellationRequested)
                    return;

                _normals[i].UMode = TextureUVMode.Wrap;

                if (overrideSampleMode != null)
                    _normals[i].SampleMode = overrideSampleMode.Value;
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            // References are cleared after disposal, so a second Dispose call does nothing more.
            _tex?.Dispose();
            _tex = null;

            if (_normals != null)
            {
                for (int i = 0; i < _normals.Length; i++)
                {
                    _normals[i]?.Dispose();
                    _normals[i] = null;
                }
            }
        }

        protected override void SetMaterial(Time time, float planetSpin)
        {
            base.SetMaterial(time, planetSpin);

            App.Graphics.SetToMaterial(Rules.Material);

            App.Graphics.Texture = _tex;

            // Time is counted in frames of length Interval. With Interval 1, two normal textures
            // and time 2.75, the frame is 2, Wrap gives textures 0 and 1, and the fraction left
            // over is 0.75.
            float interpolatedIndex = time / Rules.Interval;
            int integerIndex = (int)Mathx.Floor(interpolatedIndex);
            int normalIndex0 = Mathx.Wrap(integerIndex,     _normals.Length);
            int normalIndex1 = Mathx.Wrap(integerIndex + 1, _normals.Length);
            interpolatedIndex -= integerIndex;

            App.Graphics.SetTexture(ShaderConstantIDs.NormalsTexture,  _normals[normalIndex0]);
            App.Graphics.SetTexture(ShaderConstantIDs.NormalsTexture2, _normals[normalIndex1]);

            // WaveT1 is 1 at fraction 0.5 and 0 at fraction 1, while WaveT2 is 0 at fraction 0 and
            // 1 at 0.5; at fraction 0.75, WaveT1 is 0.5.
            App.Graphics.SetFloat(ShaderConstantIDs.WaveT1, Mathx.InverseLerp(1, 0.5f, interpolatedIndex));
            App.Graphics.SetFloat(ShaderConstantIDs.WaveT2, Mathx.InverseLerp(0, 0.5f, interpolatedIndex));
        }

        protected override void UnsetMaterial()
        {
            base.UnsetMaterial();

            // Both normal slots are cleared so the textures stay unbound for whatever is drawn
            // next.
            App.Graphics.SetTexture(ShaderConstantIDs.NormalsTexture, null);
            App.Graphics.SetTexture(ShaderConstantIDs.NormalsTexture2, null);
        }
    }
}
