using System.Collections.Generic;
using Halfling.Particles.Renderers;
using Halfling.Serialization;

namespace Halfling.Particles;

/// <summary>
/// Describes a particle system: how long particles live, how many are emitted, the initializers
/// run on new particles, the updaters run on all of them every step, and the renderers.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ParticleSystemDef
{
    /// <summary>
    /// Seconds a particle lives unless an initializer writes another lifetime into its
    /// <see cref="ParticleSystemState.LifetimeID"/> stream.
    /// </summary>
    [Serialize(Optional = true)]
    public float Lifetime { get; set; } = 1f;

    /// <summary>
    /// Particles emitted per second while emission is enabled.
    /// </summary>
    [Serialize(Optional = true)]
    public float EmitRate { get; set; }

    /// <summary>
    /// Particles emitted by a one-shot emission that names no count.
    /// </summary>
    [Serialize(Optional = true)]
    public int EmitPerOneShot { get; set; }

    [Serialize(Optional = true)]
    public List<IParticleDataUpdater> Initializers { get; set; } = new List<IParticleDataUpdater>();

    [Serialize(Optional = true)]
    public List<IParticleDataUpdater> Updaters { get; set; } = new List<IParticleDataUpdater>();

    [Serialize(Optional = true)]
    public List<IParticleRenderer> Renderers { get; set; } = new List<IParticleRenderer>();
}
