/*
 * Draws one lightning bolt per particle from a source to a destination location read from particle
 * data, with optional per-particle scale, colour, time and seed channels. It keeps no geometry of
 * its own: the geometry hooks do nothing and every bolt is drawn through DrawBolt at draw time.
 * Segment spacing, the two Perlin offset noises, the bulge exponent and the capped line style are
 * serialized and exposed to the editor.
 */
using System;
using Halfling.Developer.Editing;
using Halfling.Serialization;
using Garvetix.Simulation.MediaEffects;
using Halfling.Graphics;
using Halfling.Geometry;
using Garvetix.Simulation.Overlays;
using Halfling.Generation;
using Halfling.Particles;
using Halfling.Particles.Renderers;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers
{
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true),
     SerialDerivedType(TypeName = "LightningRenderer")]
    partial class ParticleLightningRenderer : BaseParticleRenderer<object>
    {
        /// <summary>
        /// Both location channels are read for every particle in DrawGeometry, so unlike the
        /// nullable inputs they cannot be switched off.
        /// </summary>
        [Serialize(Optional = true), Editable(Name = "Source Location (In, Vector2)")]
        public ParticleDataID SourceLocationIn { get; set; }
            = ParticleDataID.Allocate("source_location");
        [Serialize(Optional = true), Editable(Name = "Dest Location (In, Vector2)")]
        public ParticleDataID DestLocationIn { get; set; }
            = ParticleDataID.Allocate("dest_location");
        /// <summary>
        /// When unset, every bolt uses scale 1.
        /// </summary>
        [Serialize(Optional = true), Editable(Name = "Scale (In, Float)", Nullable = true)]
        public ParticleDataID? ScaleIn { get; set; }
        /// <summary>
        /// When unset, every bolt is white.
        /// </summary>
        [Serialize(Optional = true), Editable(Name = "Color (In, Color)", Nullable = true)]
        public ParticleDataID? ColorIn { get; set; }
        [Serialize(Optional = true), Editable(Name = "Distance Per Segment")]
        public float DistPerSegment { get; set; } = 1.0f;
        [Serialize(Optional = true), Editable(Name = "X Offset Perlin Noise")]
        public PerlinNoise1D XOffsetPerlin { get; set; } = new PerlinNoise1D();
        [Serialize(Optional = true), Editable(Name = "Y Offset Perlin Noise")]
        public PerlinNoise1D YOffsetPerlin { get; set; } = new PerlinNoise1D();
        [Serialize(Optional = true), Editable(Name = "Bulge Exponent")]
        public float BulgeExponent { get; set; } = 1.0f;

        /// <summary>
        /// Get-only, so this is always the instance created here.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true), Editable(Name = "Capped Line")]
        public CappedLine CappedLine { get; } = new CappedLine();
        /// <summary>
        /// When unset, every bolt uses time 0.
        /// </summary>
        [Serialize(Optional = true), Editable(Name = "Time (In, Float)")]
        public ParticleDataID? TimeIn { get; set; }
        /// <summary>
        /// When unset, every bolt gets seed 0.
        /// </summary>
        [Serialize(Optional = true), Editable(Name = "Seed (In, Int)")]
        public ParticleDataID? SeedIn { get; set; }

        /// <summary>
        /// Null is passed back as the geometry object, which the other hooks ignore.
        /// </summary>
        protected override object CreateGeometry(GraphicsManager gfx, int count)
        {
            return null;
        }

        protected override void AllocateGeometry(object geometry, int count)
        {
        }

        protected override void DeleteGeometry(object geometry, int startIndex, int count, ParticleDeleteMode deleteMode)
        {
        }

        protected override void UpdateGeometry(GraphicsManager gfx, ParticleSystemState state, object geometry, int startIndex, int count)
        {
        }

        protected override unsafe void DrawGeometry(GraphicsManager gfx, ParticleSystemState state, object geometry, int count)
        {
            // Raw pointers into the particle data arrays, indexed by particle; the casts rely on
            // each channel holding the requested data type.
            var sourceLocation = (Vector2*)state.GetParticleData(SourceLocationIn, ParticleDataType.Vector2);
            var destLocation = (Vector2*)state.GetParticleData(DestLocationIn, ParticleDataType.Vector2);
            // Optional channels give null pointers, which the loop replaces with per-particle
            // defaults.
            var scalePtr = (float*)(ScaleIn.HasValue ? state.GetParticleData(ScaleIn.Value, ParticleDataType.Float) : null);
            var colorPtr = (Color*)(ColorIn.HasValue ? state.GetParticleData(ColorIn.Value, ParticleDataType.Color) : null);
            var timePtr = (float*)(TimeIn.HasValue ? state.GetParticleData(TimeIn.Value, ParticleDataType.Float) : null);
            var seedPtr = (uint*)(SeedIn.HasValue ? state.GetParticleData(SeedIn.Value, ParticleDataType.Int) : null);
            // Particles are drawn in index order from 0 to count - 1.
            for(int i = 0; i < count; ++i)
            {
                float scale = scalePtr != null ? scalePtr[i]: 1;
                Color color = colorPtr != null ? colorPtr[i] : Color.White;
                float time = timePtr != null ? timePtr[i] : 0;
                uint seed = seedPtr != null ? seedPtr[i] : 0;
                DrawBolt(gfx, sourceLocation[i], destLocation[i], scale, color, time, seed);
            }
        }
    }
}
