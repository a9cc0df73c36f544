/*
 * Runs a callback on the main thread. The callback runs at once when already on that thread or
 * when there is no game or current simulation. Otherwise it is posted to the director's
 * synchronization context.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Garvetix.Ships.Parts;

namespace Garvetix.Game
{
	internal static class Extensions
	{
		public static void ExecuteOnMainThread(this GameRoot game, Action action)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));

			if (game == null || System.Threading.Thread.CurrentThread == App.Director.MainThread)
				action();
			else
				App.Director.SynchronizationContext.Post(action);
		}

		public static void ExecuteOnMainThread(this SimRoot sim, Action action)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));

			// A simulation that is not the game's current Sim also runs the action inline instead
			// of posting it.
			if (sim == null || sim.Game == null || sim != sim.Game.Sim || System.Threading.Thread.CurrentThread == App.Director.MainThread)
				action();
			else
				App.Director.SynchronizationContext.Post(action);
		}
	}
}
