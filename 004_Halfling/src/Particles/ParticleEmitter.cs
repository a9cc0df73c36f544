using System;
using Halfling.Timing;

namespace Halfling.Particles;

/// <summary>
/// Emits particles into a target at the rate of its def, or in one-shot bursts.
/// </summary>
public class ParticleEmitter
{
    private ParticleEmitterDef _def;
    private float _pending;

    public ParticleEmitter(ParticleEmitterDef def, IParticleEmitterTarget emitsTo)
    {
        _def = def ?? throw new ArgumentNullException(nameof(def));
        EmitsTo = emitsTo;
    }

    public ParticleEmitterDef Def
    {
        get => _def;
        set => _def = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Where the particles go; while null nothing is emitted.
    /// </summary>
    public IParticleEmitterTarget EmitsTo { get; set; }

    /// <summary>
    /// Scales the number of particles emitted (1 by default).
    /// </summary>
    public float EmissionScale { get; set; } = 1f;

    /// <summary>
    /// Emits the particles due in dt at the def's rate. Fractions carry over to later steps, so
    /// 2.5 particles per step emit 2 and 3 in turn.
    /// </summary>
    public void Update(Time dt)
    {
        _pending += _def.EmitRate * (float)dt * EmissionScale;
        int count = (int)_pending;
        if (count <= 0)
            return;
        _pending -= count;
        EmitsTo?.EmitOneShot(count, dt, _def.PreInitializers, _def.PostInitializers, true);
    }

    /// <summary>
    /// Emits the def's <see cref="ParticleEmitterDef.EmitPerOneShot"/> particles at once.
    /// </summary>
    public void EmitOneShot(Time dt, bool useEmissionScale = true)
    {
        EmitOneShot(_def.EmitPerOneShot, dt, useEmissionScale);
    }

    public void EmitOneShot(int count, Time dt, bool useEmissionScale = true)
    {
        if (useEmissionScale)
            count = Scale(count, EmissionScale);
        EmitsTo?.EmitOneShot(count, dt, _def.PreInitializers, _def.PostInitializers, useEmissionScale);
    }

    /// <summary>
    /// A count times a scale, rounded to the nearest whole particle.
    /// </summary>
    internal static int Scale(int count, float scale) => (int)MathF.Round(count * scale);
}
