/*
 * Reports a screen shake amount as a float.
 */
namespace Garvetix.Simulation.Cameras;

internal interface IScreenShaker
{
	float ScreenShakeAmount { get; }
}
