/*
 * Stasis AI module that removes its own stasis spawner. Each stasis update schedules the removal
 * through the simulation's deterministic queue, keyed by the spawner's reserved object ID, and the
 * rules class only builds the module.
 */
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;

using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StasisModules {
	[ReflectiveSerialization(Explicit = true)]
	class AIStasisDeleteSelfModule : AIStasisModule {
		public override bool StasisUpdate(
			SimRoot sim, StasisSpawner spawner, AIParameters parameters, Halfling.Timing.Time interval) {
			// Do this deterministically to prevent divergence between our stasis sims and the actual sim.
			sim.EnqueueDeterministic(spawner.ReservedObjectID, () =>
				sim.Stasis.RemoveStasisSpawner(spawner));

			// This returns true as soon as the removal is scheduled; the spawner is removed later,
			// when the queued action runs.
			return true;
		} // StasisUpdate
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DeleteSelf")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIStasisDeleteSelfModuleRules : AIStasisModuleRules {
		public override AIStasisModule CreateModule(AIParameters parameters) {
			return new AIStasisDeleteSelfModule();
		}
	}
}
