/*
 * Writes one scale, ScaleFactor times the current media effect's Intensity raised to
 * IntensityExponent, into the scale channel of every particle in the batch. The intensity comes
 * from the MediaEffectParams found on the data stack, so every particle updated in the same call
 * gets the same value.
 */
using Halfling.Geometry;
using Garvetix.Simulation.MediaEffects;
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true),
     SerialDerivedType(TypeName = "ScaleFromIntensity")]
    class ParticleScaleFromIntensity : BaseParticleDataUpdater
    {
        [Serialize(Optional = true), Editable(Name = "Scale (Out, Float)")]
        public ParticleDataID ScaleOut { get; set; } = ParticleDataID.Allocate("scale");

        [Serialize(Optional = true), Editable(Name = "Scale Factor")]
        public float ScaleFactor { get; set; } = 1.0f;

        [Serialize(Optional = true), Editable(Name = "Intensity Exponent")]
        public float IntensityExponent { get; set; } = 1.0f;

        protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            // Offset by startIndex so the loop index counts from the start of this batch.
            var scaleOut = (float*)state.GetParticleData(ScaleOut, ParticleDataType.Float) + startIndex;

            var mediaFx = Halfling.DataStack.Get<MediaEffectParams>();
            // Intensity 0.25 with exponent 0.5 gives 0.5; with ScaleFactor 2 the scale is 1.
            float intensity = Halfling.Mathx.Pow(mediaFx.Intensity, IntensityExponent);

            float scale = intensity * ScaleFactor;

            for(int i = 0; i < count; ++i)
            {
                scaleOut[i] = scale;
            }
        }

        /// <summary>
        /// With multithreading off, the data stack lookup runs on the thread that calls the
        /// updater.
        /// </summary>
        protected override bool AllowMultithreading()
        {
            return false;
        }
    }
}
