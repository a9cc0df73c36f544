/*
 * Scope of concurrency for media effects: Global or PerShip.
 */
namespace Garvetix.Simulation.MediaEffects
{
	internal enum ConcurrencyMode
	{
		Global,
		PerShip
	}
}
