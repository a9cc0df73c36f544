/*
 * Removes its ship from the simulation on the first AI tick, deferring the removal through the
 * deterministic queue keyed by the ship's ID.
 */
using Garvetix.Game;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules;

[ReflectiveSerialization(Explicit = true)]
internal class AIDeleteSelfModule : AIStrategyModule
{
	public override bool OnAITick(Ship ship, ShipAI ai)
	{
		ship.Sim.EnqueueDeterministic(ship.UniqueID, delegate
		{
			// Sim is read again when the delegate runs, because by then the ship may already be
			// out of the simulation.
			ship.Sim?.Ships.Remove(ship, true, false);
		});
		return true;
	}

	public override AIStrategyModule Clone(AIParameters parameters)
	{
		return new AIDeleteSelfModule();
	}
}
