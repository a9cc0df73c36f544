/*
 * Carries the fixed updater and sim of one microupdate to the microupdate event handlers.
 */
using System;
using Halfling.Timing;

namespace Garvetix.Simulation
{
	internal class MicroUpdateEventArgs : EventArgs
	{
		public FixedUpdater FixedUpdater { get; }
		public SimRoot Sim { get; }

		public MicroUpdateEventArgs(FixedUpdater fixedUpdater, SimRoot sim)
		{
			FixedUpdater = fixedUpdater;
			Sim = sim;
		}
	}
}
