/*
 * Declares the effect flags, the nine lower, middle and upper buckets, and the particle sharing
 * modes.
 */
using System;

namespace Garvetix.Simulation.Effects;

[Flags]
internal enum EffectParamFlags : byte
{
    IsPenetrating = 0x1
}

internal enum EffectBucket
{
    Lower1,
    Lower2,
    Lower3,
    Middle1,
    Middle2,
    Middle3,
    Upper1,
    Upper2,
    Upper3
}

internal enum ParticleEffectSharing
{
    None,
    Global
}
