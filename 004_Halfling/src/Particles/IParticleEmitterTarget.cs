using System.Collections.Generic;
using Halfling.Timing;

namespace Halfling.Particles;

/// <summary>
/// Something particles can be emitted into (a particle system).
/// </summary>
public interface IParticleEmitterTarget
{
    /// <summary>
    /// Emits count particles (scaled by the target's emission scale when useEmissionScale is
    /// set). The pre-initializers run on them before the system's own initializers, the
    /// post-initializers after.
    /// </summary>
    void EmitOneShot(int count, Time dt, List<IParticleDataUpdater> preInitializers, List<IParticleDataUpdater> postInitializers, bool useEmissionScale);
}
