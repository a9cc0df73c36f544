/*
 * Carries a list of simulation objects across the network and, when executed, deletes each one
 * that is deletable and belongs to the running simulation; ships are deleted only if the creative
 * mode manager allows culling them.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[SerialDerivedType(TypeName = "DeleteObjects")]
[ReflectiveSerialization(Explicit = true)]
class MPDeleteObjectsInput : MPInput
{
	[Serialize(ReadContentOnly = true)]
	public List<SimObject> Objects { get; } = new List<SimObject>();

	public MPDeleteObjectsInput() { }
	public MPDeleteObjectsInput(IEnumerable<SimObject> objects)
	{
		Objects.AddRange(objects);
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// The cast throws if the current mode is not creative.
		CreativeSimModeManager modeManager = (CreativeSimModeManager)game.Sim.Mode;
		foreach (var obj in Objects)
		{
			// Objects belonging to another simulation instance are skipped.
			if (obj is IDeletableSimObject deletable && obj.Sim == game.Sim)
			{
				// Non-ship objects are deleted unconditionally.
				if (deletable is not Ship ship || modeManager.AllowCullShip(ship))
					deletable.DeleteSelf();
			}
		}
	}
}
