/*
 * Ten effect layers, from Lower1 at 0 through Upper4 at 9.
 */
namespace Garvetix.Simulation.MediaEffects;

internal enum MediaEffectBucket : int
{
	Lower1 = 0, Lower2 = 1, Lower3 = 2, Middle1 = 3, Middle2 = 4, Middle3 = 5, Upper1 = 6, Upper2 = 7, Upper3 = 8, Upper4 = 9
}
