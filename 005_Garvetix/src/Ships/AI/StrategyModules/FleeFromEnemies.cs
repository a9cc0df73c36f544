/*
 * Strategy module that makes a ship run from nearby hostile ships and, optionally, escape by local
 * FTL jump. Each AI tick searches a circle for significant enemies, using the stop range once
 * fleeing and the start range before. It then either queues a jump or queues a move away from
 * them. The fleeing flag and the drawn jump time persist across ticks and must change together:
 * they are serialized, hashed and copied by Clone. The rules class carries the tuning values and
 * creates modules bound to itself.
 */
using System;

using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Ships.Repairs;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.AI.StrategyModules {
	[ReflectiveSerialization(Explicit = true)]
	class AIFleeFromEnemiesModule : AIStrategyModule {
		public AIFleeFromEnemiesModuleRules Rules { get; }


		[Serialize(Optional = true)]
		bool _isFleeing;

		[Serialize(Optional = true)]
		Time? _ftlAt;


		public AIFleeFromEnemiesModule(AIFleeFromEnemiesModuleRules rules) {
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			Rules = rules;
		}

		public override void GetIntegrityHash(IntegrityHash iHash) {
			base.GetIntegrityHash(iHash);

		    _isFleeing.GetIntegrityHash(iHash);
		    // A null jump time hashes the same as Time.Zero.
		    Time ftlAt = _ftlAt ?? Time.Zero;
		    ftlAt.GetIntegrityHash(iHash);
		}
		

		/// <summary>
		/// An enemy ship within FleeStartRange starts the flight, and none left within
		/// FleeStopRange ends it. While fleeing the ship heads FleeDistance away from the enemies'
		/// middle; with FtlAfter it jumps to a random reachable FTL point once that time (drawn when
		/// the flight starts) has passed, first waiting for its crew with RecallCrew.
		/// </summary>
		public override bool OnAITick(Ship ship, ShipAI ai) {
			var sim = ship.Sim;
			var center = ship.DetWorldCenter;

			using var enemies = TempList<Ship>.Alloc();
			float searchRange = _isFleeing ? Rules.FleeStopRange : Rules.FleeStartRange;
			// Both ranges default to float.MaxValue, so this cap keeps the default radius at
			// float.MaxValue / 4.
			var searchCircle = new Circle(center, Mathx.Min(searchRange, float.MaxValue / 4));
			sim.Ships.DetFindIntersectingWith(searchCircle, enemies, predicate: s => s != ship && s.IsSignificant && s.IsEnemiesWith(ship));

			// Finding no enemies resets both fields, so the next flight draws a fresh jump time.
			if (enemies.Count == 0) {
				_isFleeing = false;
				_ftlAt = null;
				return false;
			}

			if (!_isFleeing) {
				_isFleeing = true;
				// The jump time is drawn once, when fleeing starts. For example, FtlAfter of 10 to
				// 20 s at logical time 100 s fixes a time between 110 and 120 s until the flight
				// ends.
				_ftlAt = Rules.FtlAfter is Range<Time> ftlAfter ? sim.LogicalTime + ship.Rand.Time(ftlAfter) : null;
			}

			if (_ftlAt is Time ftlAt && sim.LogicalTime >= ftlAt) {
				// A confirmed jump already in progress counts as handled, so a second jump is not
				// queued every tick.
				if (ship.Commands.CurConfirmedCommand is FtlLocalJumpCommand)
					return true;
				// With no usable destination, control falls through to the move-away step.
				if (GetFtlDestination(ship) is ObjectID dest) {
					ship.Commands.EnqueueCommand(new FtlLocalJumpCommand(ship, ship.Commands.AllocGlobalCommandID(), dest, waitForCrew: Rules.RecallCrew));
					return true;
				}
			}

			// Away from the middle of the enemies in range.
			var enemiesCenter = Vector2.Zero;
			foreach (var enemy in enemies)
				enemiesCenter += enemy.DetWorldCenter;
			enemiesCenter /= enemies.Count;
			// When the enemies' mean equals the ship's centre there is no direction, so a random
			// one is used. Example: enemies at (0,0) and (10,0) with the ship at (5,5) give a mean
			// of (5,0), so the ship heads along +y.
			var away = enemiesCenter == center ? ship.Rand.Direction() : enemiesCenter.DirectionTo(center);
			// The target lies FleeDistance from the ship's current centre, and a new move is
			// queued every tick while fleeing.
			ship.Commands.EnqueueCommand(new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), center + Vector2.FromAngle(away) * Rules.FleeDistance));
			return true;
		}


		public override AIStrategyModule Clone(AIParameters parameters) {
			return new AIFleeFromEnemiesModule(Rules) {
				_isFleeing = _isFleeing,
				_ftlAt = _ftlAt
			};
		}


		/// <summary>
		/// This gathers FTL points usable by the ship's player from both landmarks and stasis
		/// landmarks. Points closer than LocalJumpMinDistance to the ship's bounding circle are
		/// dropped, as are points whose jump costs more fuel than the ship holds. One is picked at
		/// random; the result is null without FTL drives or with no candidates.
		/// </summary>
		ObjectID? GetFtlDestination(Ship ship) {
			if (!ship.Ftl.HasFtlDrives)
				return null;

			using var userStationAndShips = TempList<ObjectID>.Alloc();

			foreach (var ll in Landmark.GetLandmarks(ship.Sim, l => l.IsUsableFtlPointFor(ship.Metadata.PlayerIndex))) {
				// Do not jump to the landmark if it is within current ship's radius
				var shipCircle = ship.DetWorldBoundingCircle;
				var landmarkLocation = ll.Ship.DetWorldCenter;

				if (!(
					shipCircle.DistanceTo(ref landmarkLocation) < ship.Rules.LocalJumpMinDistance
					|| ship.Ftl.GetFtlLocalJumpFuelCost(ll.Ship, out var ignored) > ship.Ftl.GetTotalFuel()
				)) {
					userStationAndShips.Add(ll.Ship.UniqueID);
				}
			}

			foreach (var sl in StasisLandmark.GetLandmarks(ship.Sim, l => l.IsUsableFtlPointFor(ship.Metadata.PlayerIndex))) {
				var shipCircle = ship.DetWorldBoundingCircle;
				var landmarkLocation = sl.WorldLocation;

				if (!(
					shipCircle.DistanceTo(ref landmarkLocation) < ship.Rules.LocalJumpMinDistance
					|| ship.Ftl.GetFtlLocalJumpFuelCost(sl.WorldLocation, out var ignored) > ship.Ftl.GetTotalFuel()
				)) {
					// Stasis landmarks are referenced by their spawner's reserved object ID, not
					// by a ship ID.
					userStationAndShips.Add(sl.StasisSpawner.ReservedObjectID);
				}
			}

			return userStationAndShips.Count <= 0
				? null
				: ship.Rand.SelectElement(userStationAndShips);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "FleeFromEnemies")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIFleeFromEnemiesModuleRules : AIStrategyModuleRules {
		[Serialize]
		[PortableHash]
		public float FleeDistance;

		/// <summary>
		/// The float.MaxValue defaults make both ranges effectively unlimited when they are not
		/// set.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float FleeStopRange = float.MaxValue;

		[Serialize(Optional = true)]
		[PortableHash]
		public float FleeStartRange = float.MaxValue;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool RecallCrew;

		[Serialize(Optional = true)]
		[PortableHash]
		public Range<Time>? FtlAfter;


		public override AIStrategyModule CreateModule(AIParameters parameters) {
			return new AIFleeFromEnemiesModule(this);
		}
	}
}
