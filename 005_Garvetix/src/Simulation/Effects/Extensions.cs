/*
 * Maps each named EffectBucket to the render bucket number given to particle systems; any other
 * value throws NotSupportedException naming it.
 */
using System;

namespace Garvetix.Simulation.Effects
{
	internal static class Extensions
	{
		public static int ToRenderBucket(this EffectBucket eb)
		{
			switch (eb)
			{
				case EffectBucket.Lower1: return 4;
				case EffectBucket.Lower2: return 5;
				case EffectBucket.Lower3: return 6;
				case EffectBucket.Middle1: return 29;
				case EffectBucket.Middle2: return 30;
				case EffectBucket.Middle3: return 31;
				case EffectBucket.Upper1: return 45;
				case EffectBucket.Upper2: return 45;
				case EffectBucket.Upper3: return 46;
				default: throw new NotSupportedException($"Unknown EffectBucket '{eb}'.");
			}
		}
	}
}
