/*
 * Base for components that attach only to a Ship node, throwing for any other, and that expose
 * that ship with its simulation root, game and random source.
 */
using System;
using Garvetix.Simulation;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	internal abstract class ShipComponent : SceneComponent
	{
		public Ship Ship { get; private set; }

		public SimRoot Sim => RootNode as SimRoot;
		public Game.GameRoot Game => Sim?.Game;

		public FastRand Rand => Ship.Rand;

		protected sealed override void OnComponentAttaching(SceneNode node)
		{
			if (node is not Ship ship) throw new InvalidOperationException("Attempted to attach a ShipComponent to a non-ship node.");
			
			// The hook runs before Ship is assigned, and the detach hook runs after it is cleared,
			// so overrides must use the ship argument.
			OnShipComponentAttaching(ship);
			Ship = ship;
		}
		protected virtual void OnShipComponentAttaching(Ship ship) { }

		protected sealed override void OnComponentDetached(SceneNode node)
		{
			Ship ship = Ship;
			Ship = null;
			OnShipComponentDetached(ship);
		}
		protected virtual void OnShipComponentDetached(Ship ship) { }
	}
}
