/*
 * Stamps every particle in the batch with the particle barrier ID of the bullet behind the current
 * media effect, taken from the MediaEffectParams on the data stack. With no source bullet the ID
 * is 0.
 */
using Halfling.Geometry;
using Garvetix.Simulation.MediaEffects;
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Serialization;
using Garvetix.Bullets;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true),
     SerialDerivedType(TypeName = "SetBulletBarrierID")]
    class ParticleSetBulletBarrierID : BaseParticleDataUpdater
    {
        [Serialize(Optional = true), Editable(Name = "Barrier ID (Out, Int)")]
        public ParticleDataID BarrierIDOut { get; set; } = ParticleDataID.Allocate("barrier");

        protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            // Offset by startIndex so index 0 is the first particle of this batch.
            uint* barrierOut = (uint*)state.GetParticleData(BarrierIDOut, ParticleDataType.Int)
                + startIndex;

            var mediaFx = Halfling.DataStack.Get<MediaEffectParams>();
            var sourceBullet = mediaFx.SourceBullet;
            // The ushort ID is widened into the channel's 32-bit unsigned integer slots.
            ushort barrierID = sourceBullet?.ParticleBarrierID ?? 0;

            for(int i = 0; i < count; ++i)
            {
                barrierOut[i] = barrierID;
            }
        }
    }
}
