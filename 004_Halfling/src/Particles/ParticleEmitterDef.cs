using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Timing;

namespace Halfling.Particles;

/// <summary>
/// Describes an emitter: how many particles it sends into its target, and the initializers it
/// runs on them before (pre) and after (post) the target system's own.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ParticleEmitterDef
{
    /// <summary>
    /// Particles emitted per second by <see cref="ParticleEmitter.Update"/>.
    /// </summary>
    [Serialize(Optional = true)]
    public float EmitRate { get; set; }

    /// <summary>
    /// Particles emitted by a one-shot emission that names no count.
    /// </summary>
    [Serialize(Optional = true)]
    public int EmitPerOneShot { get; set; }

    [Serialize(Optional = true)]
    public List<IParticleDataUpdater> PreInitializers { get; set; } = new List<IParticleDataUpdater>();

    [Serialize(Optional = true)]
    public List<IParticleDataUpdater> PostInitializers { get; set; } = new List<IParticleDataUpdater>();

    /// <summary>
    /// Emits <see cref="EmitPerOneShot"/> particles, scaled by emissionScale (and by the target's
    /// own emission scale), into the target.
    /// </summary>
    public void EmitOneShot(IParticleEmitterTarget target, Time dt, float emissionScale = 1f)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        target.EmitOneShot(ParticleEmitter.Scale(EmitPerOneShot, emissionScale), dt, PreInitializers, PostInitializers, true);
    }
}
