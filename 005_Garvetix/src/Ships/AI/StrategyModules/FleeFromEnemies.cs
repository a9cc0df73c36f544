using System;

using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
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
		    // A null FTL time hashes as Time.Zero, so null and an explicit zero hash the same.
		    Time ftlAt = _ftlAt ?? Time.Zero;
		    ftlAt.GetIntegrityHash(iHash);
		}
		

		public override AIStrategyModule Clone(AIParameters parameters) {
			return new AIFleeFromEnemiesModule(Rules) {
				_isFleeing = _isFleeing,
				_ftlAt = _ftlAt
			};
		}


		/// <summary>
		/// Picks a random reachable FTL point for this ship, or null when it has no FTL drives or
		/// no candidate qualifies.
		/// </summary>
		ObjectID? GetFtlDestination(Ship ship) {
			if (!ship.Ftl.HasFtlDrives)
				return null;

			using var userStationAndShips = TempList<ObjectID>.Alloc();

			foreach (var ll in Landmark.GetLandmarks(ship.Sim, l => l.IsUsableFtlPointFor(ship.Metadata.PlayerIndex))) {
				// Do not jump to the landmark if it is within current ship's radius
				var shipCircle = ship.DetWorldBoundingCircle;
				var landmarkLocation = ll.Ship.DetWorldCenter;

				// A landmark is skipped when it lies closer than LocalJumpMinDistance to the
				// ship's bounding circle or when the jump costs more fuel than the ship holds.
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
					// Stasis landmarks have no live ship yet, so the spawner's reserved object ID
					// stands in as the jump target.
					userStationAndShips.Add(sl.StasisSpawner.ReservedObjectID);
				}
			}

			// The random pick comes from the ship's own Rand, so every peer picks the same point
			// given the same state.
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
