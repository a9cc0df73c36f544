/*
 * Stasis patrol module that records where a ship was going as it entered stasis. On entry it
 * stores a patrol origin: the world origin when the AI parameters ask for it, otherwise the AI's
 * own origin. It also stores the location of the confirmed move command, unless the ship was
 * already actioned. The rules class holds the patrol radius, stasis speed and doodad-avoidance
 * settings, and creates modules bound to itself.
 */
using System;
using System.Collections.Generic;

using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;

using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StasisModules {
	[ReflectiveSerialization(Explicit = true)]
	class AIStasisAreaPatrolModule : AIStasisModule {
		public AIStasisAreaPatrolModuleRules Rules { get; }

		[Serialize(Optional = true)]
		Vector2? _origin;

		[Serialize(Optional = true)]
		Vector2? _dest;
		/// <summary>
		/// Unlike _origin and _dest, this field has no Serialize attribute.
		/// </summary>
		Simulation.Stasis.StasisSpawner.DestAvoidanceState _avoidState;


		public AIStasisAreaPatrolModule(AIStasisAreaPatrolModuleRules rules) {
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			Rules = rules;
		}


		public override bool OnEnteringStasis(
			Ship ship, Simulation.Stasis.StasisSpawner spawner, SimRoot sim, bool alreadyActioned
		) {
			// If Parameters is null this counts as false, so the AI's own origin is used.
			var worldOrigin = ship.AI.Parameters?.PatrolAroundWorldOrigin ?? false;
			_origin = worldOrigin ? Vector2.Zero : ship.AI.Origin;

			// True is returned only when a destination was taken from a confirmed move command
			// that has a location. Otherwise _dest is cleared and false is returned.
			if (!alreadyActioned) {
				if (ship.Commands.CurConfirmedCommand is MoveCommand c && c.Location is { } destination) {
					_dest = destination;

					return true;
				}
			}

			_dest = null;
			return false;
		} // OnEnteringStasis
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "AreaPatrol")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIStasisAreaPatrolModuleRules : AIStasisModuleRules {
		[Serialize]
		[PortableHash]
		public float DefaultPatrolRadius;
		[Serialize]
		[PortableHash]
		public float DefaultStasisSpeed;

		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<SimObjectSpawner>> AvoidableDoodadTags;
		[Serialize(Optional = true)]
		[PortableHash]
		public float AvoidableDoodadBuffer;

		public override AIStasisModule CreateModule(AIParameters parameters) {
			return new AIStasisAreaPatrolModule(this);
		}
	}
}
