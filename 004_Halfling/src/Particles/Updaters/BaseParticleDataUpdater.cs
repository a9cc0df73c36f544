using Halfling.Random;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

/// <summary>
/// The base of the particle updaters and initializers: a derived class overrides one of the
/// UpdateParticles forms to read and write the streams of the particles from startIndex on.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public abstract class BaseParticleDataUpdater : IParticleDataUpdater
{
    /// <summary>
    /// This updater's own random source; when null the updaters use the one they are given or
    /// <see cref="App.Rand"/>.
    /// </summary>
    public Rand? Rand { get; set; }

    bool IParticleDataUpdater.AllowMultithreading => AllowMultithreading();

    /// <summary>
    /// Whether ranges of particles may be updated on several threads at once; an updater that
    /// reads or writes shared state returns false.
    /// </summary>
    protected virtual bool AllowMultithreading() => true;

    void IParticleDataUpdater.Update(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
    {
        UpdateParticles(state, dt, startIndex, count, Rand ?? rand);
    }

    /// <summary>
    /// Updates count particles from startIndex. By default this calls the form without the
    /// random source.
    /// </summary>
    protected virtual void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
    {
        UpdateParticles(state, dt.Seconds, startIndex, count);
    }

    /// <summary>
    /// Updates count particles from startIndex, dt being the step in seconds. Does nothing by
    /// default.
    /// </summary>
    protected virtual void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
    {
    }
}
