using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules {
	[ReflectiveSerialization(Explicit = true)]
	class AISelfRepairModule : AIHoldPositionModule {
		public new AISelfRepairModuleRules Rules {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => Unsafe.As<AISelfRepairModuleRules>(base.Rules);
		}

		public AISelfRepairModule(AISelfRepairModuleRules rules) : base(rules) {
		}

		public override bool OnAITick(Ship ship, ShipAI ai) {
			// First, try to repair. If physical repairs are inactive, we won't do anything.
			if (ship.NeedsPhysicalRepairs) {
				using var repairableObjs = TempList<object>.Alloc();
				GetAllRepairableObjects(ship, repairableObjs);

				// Each check removes a random candidate, so no object is tried twice in one tick
				// and at most RepairChecksPerTick are tried.
				for (int i = 0; i < Rules.RepairChecksPerTick && repairableObjs.Count > 0; ++i)
					TryRepairObject(ship, ship.Rand.RemoveElement(repairableObjs));
			}

			// Holds position only while construction is still queued; otherwise the module returns
			// false and lets another module act.
			return (ship.OptionalConstructionManager?.HasAnyQueued ?? false)
				// We should sit here and repair our ship until we can't anymore.
				&& base.OnAITick(ship, ai);
		}

		public override AIStrategyModule Clone(AIParameters parameters) {
			return new AISelfRepairModule(Rules) {
				_location = _location,
				_rotation = _rotation
			};
		}


		void GetAllRepairableObjects(Ship ship, List<object> objs) {
			if (Rules.RebuildDestroyed) {
				foreach (var part in ship.DestroyedParts)
					objs.Add(part);
				foreach (var door in ship.DestroyedDoors)
					objs.Add(door);
			}

			if (Rules.RepairDamaged) {
				foreach (var part in ship.Parts.DamagedRepairableParts)
					objs.Add(part);
			}
		}

		void TryRepairObject(Ship ship, object obj) {
			using var updateCtx = ShipUpdateInfo.Alloc(ship);

			// True when partial work is allowed for this object kind.
			bool notPartial;
			switch (obj) {
				case DestroyedPart part:
					if (!updateCtx.TryRebuildPart(
						part, false, false, out _))
						return;

					notPartial = Rules.AllowPartialRebuild;
					break;
				case DestroyedDoor door:
					if (!updateCtx.TryRebuildDoor(door, out _))
						return;

					notPartial = Rules.AllowPartialRebuild;
					break;
				case Part part:
					updateCtx.RepairPart(part);

					notPartial = Rules.AllowPartialRepair;
					break;
				default:
					// Only the three kinds added by GetAllRepairableObjects can reach here.
					throw new Exception($"Unexpected ShipComponent type '{obj.GetType()}'.");
			}

			// The cost is pooled and disposed in the finally block, covering every early return
			// below.
			var totalCost = updateCtx.GetTotalPhysicalCost(MPValueType.Confirmed);
			try {
				var mode = ship.Sim.Mode.GetConstructionMode(ship);

				// If we can't fully afford our repairs, consider whether we should even continue.
				if (!totalCost.CanPlayerAfford(ship.Metadata.PlayerIndex, ship, MPValueType.Confirmed)) {
					// If we're not allowed to be partial, or we can't build partially ever, cut loose.
					if (!notPartial || mode != ConstructionMode.CrewResources)
						return;

					// If we can't afford ANY of the resources...
					bool haveSome = false;
					// With partial building, at least one needed resource must be on hand, or the
					// queued work would pay nothing.
					foreach (var (resID, count) in totalCost.Resources) {
						if (count > 0
							&& ship.Resources.GetUsableConstructionResourceTotal(resID, true) > 0)
						{
							haveSome = true;
							break;
						}
					}
					// Don't even try to queue it, because then we'd queue nothing, and just
					// cause the ship to keep looping around trying to repair forever.
					if (!haveSome)
						return;
				}

				// In this mode, we need to build partially, paying what we can, and waiting
				// for the rest.
				if (mode == ConstructionMode.CrewResources) {
					if (!updateCtx.CanQueuePhysical())
						return;
					// Queuing pays what is affordable now and waits for the rest, so resources are
					// not spent here directly.
					updateCtx.QueuePhysical(
						true, true, notPartial);
					return;
				}
				// Otherwise we need to be able to build it entirely, or not at all.
				else if (!updateCtx.CanApplyPhysical()) {
					return;
				}

				// Resources are spent before applying, and only after CanApplyPhysical has
				// confirmed the full repair fits.
				foreach (var (resID, amount) in totalCost.Resources) {
					if (amount > 0)
						updateCtx.Ship.Resources.SpendConstructionResources(resID, amount);
				}

				updateCtx.ApplyPhysical(false, ship.IsHumanPlayerShip, true);
			} finally {
				totalCost?.Dispose();
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SelfRepair")]
	[ReflectivePortableHashing(Explicit = true)]
	class AISelfRepairModuleRules : AIHoldPositionModuleRules {
		[Serialize]
		public int RepairChecksPerTick;

		[Serialize(Optional = true)]
		public bool RepairDamaged = true;
		[Serialize(Optional = true)]
		public bool AllowPartialRepair;

		[Serialize(Optional = true)]
		public bool RebuildDestroyed = true;
		[Serialize(Optional = true)]
		public bool AllowPartialRebuild;

		public AISelfRepairModuleRules() {
			// Self repair holds rotation unless the data turns it off.
			HoldRotation = true;
		}

		public override AIStrategyModule CreateModule(AIParameters parameters) {
			return new AISelfRepairModule(this);
		}
	}
}
