/*
 * Strategy module that pins a ship to the spot where it stood on the module's first tick, and
 * optionally to its rotation at that moment. Both values are latched lazily, serialized under the
 * aliases Location and Rotation, copied by Clone and included in the integrity hash.
 * AISelfRepairModule derives from this class and reuses both fields.
 */
using System;
using System.Collections.Generic;

using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules {
	[ReflectiveSerialization(Explicit = true)]
	class AIHoldPositionModule : AIStrategyModule {
		public AIHoldPositionModuleRules Rules { get; }

		[Serialize(Alias = "Location", Optional = true)]
		protected Vector2? _location;

		[Serialize(Alias = "Rotation", Optional = true)]
		protected Direction? _rotation;


		public AIHoldPositionModule(AIHoldPositionModuleRules rules) {
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			Rules = rules;
		}

		public override void GetIntegrityHash(IntegrityHash iHash) {
			base.GetIntegrityHash(iHash);

			// Unset values hash as their defaults. Rotation is hashed only when HoldRotation is
			// on, which matches when OnAITick keeps it.
			_location.GetValueOrDefault().GetIntegrityHash(iHash);
			if (Rules.HoldRotation)
				_rotation.GetValueOrDefault().GetIntegrityHash(iHash);
		}
		

		public override bool OnAITick(Ship ship, ShipAI ai) {
			var location = _location ?? ship.DetWorldCenter;
			_location = location;

			if (Rules.HoldRotation) {
				var rotation = _rotation ?? ship.DetRotation;
				_rotation = rotation;
			} else {
				// With HoldRotation off, the rotation is cleared, so move commands receive a null
				// rotation.
				_rotation = null;
			}

			// An existing confirmed move command is retargeted in place, so no new command ID is
			// allocated each tick. Otherwise a move with no collision avoidance is queued.
			if (ship.Commands.CurConfirmedCommand is MoveCommand curMoveCommand) {
				curMoveCommand.Location = _location;
				curMoveCommand.Rotation = _rotation;
			} else {
				ship.Commands.EnqueueCommand(new MoveCommand(
					ship, ship.Commands.AllocGlobalCommandID(true), location: _location, rotation: _rotation, CollisionAvoidanceFlags.None));
			}

			return true;
		} // OnAITick

		public override AIStrategyModule Clone(AIParameters parameters) {
			return new AIHoldPositionModule(Rules) {
				_location = _location,
				_rotation = _rotation
			};
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "HoldPosition")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIHoldPositionModuleRules : AIStrategyModuleRules {
		[Serialize(Optional = true)]
		[PortableHash]
		public bool HoldRotation;

		public override AIStrategyModule CreateModule(AIParameters parameters) {
			return new AIHoldPositionModule(this);
		}
	}
}
