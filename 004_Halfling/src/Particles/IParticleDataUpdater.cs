using Halfling.Random;

namespace Halfling.Particles;

/// <summary>
/// Reads and writes particle data streams for a range of particles: initializers run on newly
/// emitted particles, updaters on every particle each step.
/// </summary>
public interface IParticleDataUpdater
{
    /// <summary>
    /// Whether ranges of particles may be handed to this updater from several threads at once.
    /// </summary>
    bool AllowMultithreading { get; }

    void Update(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand);
}
