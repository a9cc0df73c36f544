/*
 * Base for logic bound to one ship: the constructor rejects a null ship, and Sim, Game and Rand
 * are all reached through it.
 */
using System;
using Garvetix.Game;
using Garvetix.Simulation;
using Halfling;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	abstract class SimpleShipComponent
	{
		protected SimpleShipComponent(Ship ship)
		{
			if (ship is null) throw new ArgumentNullException(nameof(ship));
			Ship = ship;
		}

		public Ship Ship { get; }

		public SimRoot Sim => Ship.Sim;
		/// <summary>
		/// Game is null while Sim is null.
		/// </summary>
		public GameRoot Game => Sim?.Game;
		/// <summary>
		/// Throws instead of returning null when the ship has no random source.
		/// </summary>
		public FastRand Rand => Ship.Rand ?? throw new InvalidOperationException("Not attached to a ship.");
	}
}
