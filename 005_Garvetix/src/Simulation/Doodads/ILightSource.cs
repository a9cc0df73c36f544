/*
 * Exposes a light source as a three-component vector.
 */
using Halfling.Geometry;

namespace Garvetix.Simulation.Doodads
{
	internal interface ILightSource
	{
		Vector3 LightSource { get; }
	}
}
