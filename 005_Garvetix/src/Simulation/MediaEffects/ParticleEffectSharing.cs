/*
 * Whether particle effects are shared: none is 0 and global is 1.
 */
namespace Garvetix.Simulation.MediaEffects;

internal enum ParticleEffectSharing : int
{
	None = 0, Global = 1
}
