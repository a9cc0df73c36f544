/*
 * Maps each media bucket to a fixed render bucket number in one of three bands: 4–6, 29–31 and
 * 44–47. Any other value throws NotSupportedException.
 */
using Halfling.Scene2D;
using System;

namespace Garvetix.Simulation.MediaEffects;

static class Extensions
{
	public static int ToRenderBucket(this MediaEffectBucket eb) => eb switch
	{
		MediaEffectBucket.Lower1 => 4,
		MediaEffectBucket.Lower2 => 5,
		MediaEffectBucket.Lower3 => 6,
		MediaEffectBucket.Middle1 => 29,
		MediaEffectBucket.Middle2 => 30,
		MediaEffectBucket.Middle3 => 31,
		MediaEffectBucket.Upper1 => 44,
		MediaEffectBucket.Upper2 => 45,
		MediaEffectBucket.Upper3 => 46,
		MediaEffectBucket.Upper4 => 47,
		_ => throw new NotSupportedException($"Unknown MediaEffectBucket '{eb}'."),
	};
}
