/*
 * Combinable bit flags for hit effects; None sets neither flag.
 */
using System;

namespace Garvetix.Simulation.HitEffects
{
	[Flags]
	internal enum HitEffectFlags
	{
		None = 0x0,
		DontSpawnUnderlying = 0x1,
		IsDeconstruction = 0x2
	}
}
