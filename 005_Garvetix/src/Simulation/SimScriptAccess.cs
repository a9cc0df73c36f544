using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;

namespace Garvetix.Simulation
{
	/// <summary>
	/// Read-only queries over a sim for scripts (the "sim" variable of codex and tutorial
	/// conditions).
	/// </summary>
	public class SimScriptAccess
	{
		private readonly SimRoot _sim;

		internal SimScriptAccess(SimRoot sim)
		{
			_sim = sim ?? throw new ArgumentNullException(nameof(sim));
		}

		public IEnumerable<ShipScriptAccess> Ships => _sim.Ships.Select(s => s.ScriptAccess);
		public IEnumerable<ShipScriptAccess> LocalPlayerShips => _sim.Ships.LocalPlayerShips.Select(s => s.ScriptAccess);
		public IEnumerable<ShipScriptAccess> SelectedShips => _sim.PlayerInput.SelectedShips.Select(s => s.ScriptAccess);
		public bool Paused => _sim.Paused;
	}
}
