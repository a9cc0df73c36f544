/*
 * Doodad exposing its world circle, mass and velocity, plus a tag match against a set of spawner
 * IDs.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Halfling.Geometry;

namespace Garvetix.Simulation.Doodads
{
	internal interface IAvoidableDoodad
	{
		Circle WorldCircle { get; }

		float Mass { get; }

		Vector2 LinearVelocity { get; }

		bool MatchesTags(HashSet<ID<SimObjectSpawner>> tags);
	}
}
