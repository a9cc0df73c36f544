/*
 * Sends crew to collect one ammo type from a storage and carry it to a destination that each
 * subclass defines. When more crew are wanted, OnUpdatingCrew searches for the cheapest supplier
 * and stores it in _supplier and _supplierDist. OnCrewAssigned then books a pickup from that
 * supplier in _scheduledPickups for any crewman who is not already carrying the ammo, so _supplier
 * must be set before AssignCrew runs. A crewman with a booking is routed to the supplier; once the
 * pickup completes the booking is removed, the crewman heads to the delivery destination, and the
 * subclass's OnAmmoDelivered runs on arrival there.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using static Halfling.Mathx;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using JetBrains.Annotations;
using static System.StringComparison;
using Garvetix.Crew;

namespace Garvetix.Ships.Crew.Jobs
{
	abstract class BaseAmmoFetchJob : Job
	{
		BaseAmmoStorage _supplier;
		float _supplierDist;

		/// <summary>
		/// When there is no supplier on this ship, the result never exceeds the current crew count,
		/// so no new crew are requested until a supplier is found.
		/// </summary>
		public sealed override int DesiredCrew
		{
			get
			{
				if (_supplier == null || _supplier.Ship != Ship)
					return Min(AssignedCrew.Count, GetMaxDesiredCrew(AmmoTypeRules.MaxCarried, out _));

				int maxPickUp = _supplier.MaxPickUp;
				int ammoInPipeline = _supplier.Ammo - _supplier.ScheduledAmmoPickUp;
				// Counts the full loads that are not already booked, with a minimum of one. For
				// example, Ammo 25, ScheduledAmmoPickUp 5 and MaxPickUp 10 give 2, so the job
				// wants up to two more crew, still capped by the subclass limit.
				int ammoLoadsInPipeline = (ammoInPipeline / maxPickUp).Max(1);

				return Min(AssignedCrew.Count + ammoLoadsInPipeline,
					GetMaxDesiredCrew(maxPickUp, out _));
			}
		}

		public ID<AmmoRules> AmmoType { get; }

		public AmmoRules AmmoTypeRules
			=> GameApp.Rules.GetAmmoRules(AmmoType);

		public int AnticipatedAmmoDelivery { get; private set; }

		/// <summary>
		/// A crewman has an entry here only while going to, or waiting at, the supplier. DistanceTo
		/// is the supplier distance recorded at assignment and is added in GetRemainingDistance.
		/// </summary>
		readonly Dictionary<CrewSoul, (ScheduledAmmoPickUp Pickup, float DistanceTo)> _scheduledPickups = new();

		protected BaseAmmoFetchJob(ID<AmmoRules> ammoType)
		{
			AmmoType = ammoType;
		}

		public sealed override void OnUpdatingCrew(out bool wasExpensive)
		{
			// The supplier is cleared on every update, so a stale choice never outlives one
			// update; wasExpensive tells the caller whether the search ran.
			_supplier = null;

			if (GetMaxDesiredCrew(AmmoTypeRules.MaxCarried, out int crewNeeded) <= AssignedCrew.Count)
			{
				// We already have enough crewman, no need to find a supplier.
				wasExpensive = false;
				return;
			}

			wasExpensive = true;

			float supplierTimePerAmmo = Single.MaxValue;
			float crewSpeed = GameApp.Rules.Crew.BaseSpeed;
			// One trip carries at most MaxCarried and never more than the ammo still needed.
			int ammoPerJob = Min(AmmoTypeRules.MaxCarried, crewNeeded);
			Destination dest = GetDeliveryDestination();
			Part targetPart = dest.Part;
			var targetCellRect = dest.SpecificPoint.HasValue ?
				new IntRect(Ship.GetCellFromShipLoc(dest.SpecificPoint.Value), IntVector2.One) :
				targetPart.PhysicalRect;
			// If a targeted supplier can give ammo, only suppliers that target this job are
			// accepted; otherwise suppliers that target any job are excluded.
			bool hasTargetedSuppliers = HasTargetedSuppliers();

			bool _IsSupplierValid(BaseAmmoStorage storage)
			{
				if (!storage.CanGiveAmmoAnticipated)
					return false;
				if (hasTargetedSuppliers)
					return IsSupplierTargetingThisJob(storage.Part);
				else
					return !IsSupplierTargetingAnyJob(storage.Part);
			}

			foreach ((Part part, float dist, var prevCell) in Ship.Paths.SearchPartsFrom(
				targetCellRect, true, Ship.Rules.MaxPartSearchIterations))
			{
				// Skips parts with the same rules as this job's own part unless they target this
				// job.
				if (part.Rules == Part?.Rules && !IsSupplierTargetingThisJob(part))
					continue;

				float jobsFromPartToTarget = dist / crewSpeed;
				float ammoFromPartToTarget = jobsFromPartToTarget / ammoPerJob;
				// Once the walking cost per ammo alone reaches the best total found so far, the
				// method returns, which also skips the second search below.
				if (ammoFromPartToTarget >= supplierTimePerAmmo)
					return;

				foreach (var storage in BaseAmmoStorage.GetAllOfTypeOnPart(AmmoType, part))
				{
					if (!_IsSupplierValid(storage))
						continue;

					int ammoPickedUpAtStorage = Min(storage.MaxPickUp, ammoPerJob);
					float? ammoReadyTime = storage.EstimateAmmoReadyTime(ammoPickedUpAtStorage);

					// Time until the first crewman in the queue can leave and pick up some ammo:
					if (!ammoReadyTime.HasValue)
						continue;   //estimate invalid for some reason (e.g. negative amount queued)

					float ammoReadyTimeVal = ammoReadyTime.GetValueOrDefault();
					// A storage that is ready now and can hand over a full load is chosen at once,
					// ending the search.
					if (ammoReadyTimeVal <= 0f && ammoPickedUpAtStorage >= ammoPerJob)
					{
						// We're already delivering the ammo, choose this one.
						_supplier = storage;
						_supplierDist = dist;
						return;
					}

					// Time per ammo-unit for this task:
					// (seconds until ammo is ready) + (seconds to walk to supplier) / (ammo picked up)
					// Minimize this.
					float supplierTimePerPickupAmmo =
						(ammoReadyTimeVal + jobsFromPartToTarget) / ammoPickedUpAtStorage;
					// For example, ready in 4 s, a 10 s walk and 5 ammo picked up give (4+10)/5 =
					// 2.8 s per ammo, which replaces any worse candidate.
					if (supplierTimePerPickupAmmo < supplierTimePerAmmo)
					{
						_supplier = storage;
						_supplierDist = dist;
						supplierTimePerAmmo = supplierTimePerPickupAmmo;
					}
				}
			}

			// The second search has no path distance, so it estimates 10 per hop with a minimum of
			// one hop and assumes the slowest crew speed. For example, 3 hops give a distance of
			// 30.
			foreach ((var storage, int jobsToStorage) in Ship.PathContiguity.SearchAmmoSuppliersOfTypeFrom(
				AmmoType, targetPart, targetCellRect))
			{
				if (storage.Part.Rules == Part?.Rules && !IsSupplierTargetingThisJob(storage.Part))
					continue;

				float dist = (jobsToStorage.Max(1) * 10);
				float jobsFromPartToTarget = dist / (crewSpeed * Ship.Rules.SlowestCrewSpeedFactor);
				float ammoFromPartToTarget = jobsFromPartToTarget / ammoPerJob;
				if (ammoFromPartToTarget >= supplierTimePerAmmo)
					return;

				if (!_IsSupplierValid(storage))
					continue;

				int ammoPickedUpAtStorage = Min(storage.MaxPickUp, ammoPerJob);
				float? ammoReadyTime = storage.EstimateAmmoReadyTime(ammoPickedUpAtStorage);

				// Time until the first crewman in the queue can leave and pick up some ammo:
				if (!ammoReadyTime.HasValue)
					continue;   //estimate invalid for some reason (e.g. negative amount queued)

				float ammoReadyTimeVal = ammoReadyTime.GetValueOrDefault();
				if (ammoReadyTimeVal <= 0f && ammoPickedUpAtStorage >= ammoPerJob)
				{
					// We're already delivering the ammo, choose this one.
					_supplier = storage;
					_supplierDist = dist;
					return;
				}

				// Time per ammo-unit for this task:
				// (seconds until ammo is ready) + (seconds to walk to supplier) / (ammo picked up)
				// Minimize this.
				float supplierTimePerPickupAmmo =
					(ammoReadyTimeVal + jobsFromPartToTarget) / ammoPickedUpAtStorage;
				if (supplierTimePerPickupAmmo < supplierTimePerAmmo)
				{
					_supplier = storage;
					_supplierDist = dist;
					supplierTimePerAmmo = supplierTimePerPickupAmmo;
				}
			}
		}

		/// <summary>
		/// Runs when a crewman with no booked pickup reaches the delivery destination. It returns
		/// the crewman's next destination (default leaves it unset) and the change to add to
		/// AnticipatedAmmoDelivery.
		/// </summary>
		protected abstract void OnAmmoDelivered(
			CrewSoul crewman,
			out Destination newDest,
			out int anticipatedAmmoDelta
		);

		/// <summary>
		/// Crew aboard the ship may take the job unless they carry a resource, or their current
		/// job's part supplies this ammo type further down the line; assigned crew stay valid as
		/// IsCurrentlyValidFor says.
		/// </summary>
		public override bool IsValidFor(CrewSoul crewman)
		{
			if (!base.IsValidFor(crewman))
				return false;
			if (crewman.Job == this)
				return IsCurrentlyValidFor(crewman);
			if (!crewman.IsOnShip)
				return false;

			// Don't allow crewman to deliver ammo to their own part.
			var currentPart = crewman.Job?.Part;
			// Crew whose current job's part supplies this ammo type further down the line are
			// refused, so a crewman is not pulled away from that part to fetch the same ammo.
			return currentPart == null || !currentPart.Rules.IsDownstreamAmmoSupplierForType(AmmoType);
		}

		/// <summary>
		/// An assigned crewman going to a supplier must be able to walk there; one not going to a
		/// supplier must carry this ammo.
		/// </summary>
		bool IsCurrentlyValidFor(CrewSoul crewman)
		{
			if (crewman == null)
				throw new ArgumentNullException(nameof(crewman));

			if (_scheduledPickups.TryGetValue(crewman, out var pickup))
				return crewman.IsOnShip && crewman.ShipCrew.CurrentPart.IsPathContiguousWith(crewman.ShipCrew.CurrentCell, pickup.Pickup.AmmoSupplier.Part);
			else
				return crewman.CarriedAmmo.QuantityOfType(AmmoType) > 0;
		}

		public sealed override Destination GetDestination(CrewSoul crewman)
		{
			if (crewman == null)
				throw new ArgumentNullException(nameof(crewman));

			if (_scheduledPickups.TryGetValue(crewman, out var pickup))
				return new Destination(pickup.Pickup.AmmoSupplier.Part, pickup.Pickup.AmmoSupplier.PickUpLocation);
			else
				return GetDeliveryDestination();
		}

		protected abstract int GetMaxDesiredCrew(int maxPickUp, out int ammoNeeded);
		protected abstract Destination GetDeliveryDestination();

		public sealed override void OnCrewArrived(CrewSoul crewman, Time dt, out Destination newDest)
		{
			if (crewman == null)
				throw new ArgumentNullException(nameof(crewman));

			if (_scheduledPickups.TryGetValue(crewman, out var pickup))
			{
				var supplier = pickup.Pickup.AmmoSupplier;
				// If the supplier can no longer give ammo as expected, any single unit counts as a
				// finished pickup.
				int maxPickUp = supplier.CanGiveAmmoAnticipated ? supplier.MaxPickUp : 1;
				// A crewman with no priority is queued at the supplier with the lowest possible
				// priority.
				int priority = GetPriority(crewman) ?? Int32.MinValue;
				if (supplier.CanGiveAmmoToWaitingCrew(priority, maxPickUp))
				{
					// Ammo is handed over for one crew-update step.
					supplier.GiveAmmo(crewman, 1f / GameApp.Rules.Crew.CrewUpdatesPerSecond,
						Int32.MaxValue);
				}
				var carriedAmmo = crewman.CarriedAmmo;
				int ammoType = carriedAmmo.QuantityOfType(AmmoType);

				// For example, with maxPickUp 10, 6 carried and a PickUpRate set, the crewman
				// keeps waiting. Without a pickup rate, any amount above zero ends the pickup.
				if (ammoType >= maxPickUp ||
					(ammoType > 0 && !supplier.Rules.PickUpRate.HasValue))
				{
					// A complete load of ammo or a charge was successfully picked up, or there wasn't enough to pick up.
					AnticipatedAmmoDelivery += ammoType - pickup.Pickup.Amount;
					pickup.Pickup.Clear();
					supplier.RemoveWaitingCrew(crewman);
					_scheduledPickups.Remove(crewman);
					newDest = GetDestination(crewman);
				}
				else if (supplier.CanGiveAmmoAnticipated)
				{
					// Not enough to pick up, but we can come back when the supplier has refilled.
					newDest = new Destination(crewman.ShipCrew.CurrentPart, null);
					supplier.AddOrUpdateWaitingCrew(crewman, priority);
				}
				else
				{
					// The ammo may have been destroyed (for example by a fire).
					UnassignCrew(crewman);
					newDest = default;
				}
			}
			else
			{
				// Having no booking means the crewman is carrying ammo, so arriving here counts as
				// a delivery.
				OnAmmoDelivered(crewman, out newDest, out int anticipatedAmmoDelta);
				AnticipatedAmmoDelivery += anticipatedAmmoDelta;
			}
		}

		public sealed override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
		{
			// The supplier is offered as the crew search origin only while it is on this ship and
			// path-contiguous with the delivery part.
			if (_supplier != null && _supplier.Ship == Ship &&
				_supplier.Part.IsPathContiguousWith(GetDeliveryDestination().Part))
			{
				origin = new Destination(_supplier.Part);
				distanceToOrigin = _supplierDist;
				return true;
			}
			else
			{
				origin = null;
				distanceToOrigin = 0f;
				return false;
			}
		}

		public override int GetMaxPriorityBonus()
		{
			if (Part != null && CrewSource.IsPartTargeted(Part))
				return TARGETED_PRIORITY_BONUS;

			if (_supplier != null && CrewSource.IsPartTargeted(_supplier.Part))
				return TARGETED_PRIORITY_BONUS;

			return 0;
		}

		public override int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false)
		{
			if (c.Job == this)
			{
				var carriedAmmo = c.CarriedAmmo;
				// A crewman already on this job who is carrying its ammo gets the maximum
				// priority, so the crewman keeps the job until the ammo is delivered.
				if (carriedAmmo.QuantityOfType(AmmoType) > 0)
					return Int32.MaxValue;
			}

			if (GetBaseRolePriority(c.Role) is { } basePriority)
			{
				var source = c.CrewSource;
				bool _IsSupplierTargeted()
				{
					if (_scheduledPickups.TryGetValue(c, out var pickup))
					{
						return source.IsTargetingPart(pickup.Pickup.AmmoSupplier.Part);
					}
					else
					{
						return _supplier != null && source.IsTargetingPart(_supplier.Part);
					}
				}

				// When the crewman's source targets parts, an untargeted job is given no priority
				// unless OverrideExclusiveAssignment allows it.
				if (source?.TargetedParts != null)
				{
					if (source.IsTargetingPart(Part) || _IsSupplierTargeted())
						return basePriority + TARGETED_PRIORITY_BONUS;

					if (OverrideExclusiveAssignment())
						return basePriority;
					else
						return null;
				}
				else
				{
					return basePriority;
				}
			}
			else
			{
				return null;
			}
		}

		public sealed override float GetRemainingDistance(CrewSoul crewman)
		{
			if (_scheduledPickups.TryGetValue(crewman, out var pickup))
				return base.GetRemainingDistance(crewman) + pickup.DistanceTo;
			else
				return base.GetRemainingDistance(crewman);
		}

		protected virtual bool HasTargetedSuppliers()
			=> false;

		protected virtual bool IsSupplierTargetingThisJob(Part supplier)
			=> false;

		protected bool IsSupplierTargetingAnyJob(Part supplier)
			=> AmmoConsumer.DoesSupplierHaveTarget(supplier);

		protected bool IsDeliveringAmmo(CrewSoul crewman)
			=> !_scheduledPickups.ContainsKey(crewman);

		/// <summary>
		/// Saves every assigned crewman with the supplier of any booked pickup and its distance.
		/// </summary>
		public virtual void WriteTo(GenericSerialWriter writer)
		{
			var crew = new List<CrewSerialState>();
			foreach (var c in AssignedCrew)
			{
				_scheduledPickups.TryGetValue(c, out var pickup);
				crew.Add(new CrewSerialState(c, pickup.Pickup.AmmoSupplier, pickup.DistanceTo));
			}
			writer.WriteToPath("AmmoFetchCrew", crew);
		}

		public virtual void ReadFrom(GenericSerialReader reader)
		{
			if (reader.HasValueAt("AmmoFetchCrew"))
			{
				var crew = reader.ReadFromPath<List<CrewSerialState>>("AmmoFetchCrew");
				foreach (var cs in crew)
				{
					// Sets the supplier before each AssignCrew so OnCrewAssigned rebooks from the
					// saved supplier, then clears it so the value does not carry over into the
					// next update.
					_supplier = cs.Supplier;
					_supplierDist = cs.SupplierDistance;
					AssignCrew(cs.Crewman);
				}
				_supplier = null;
				_supplierDist = 0f;
			}
		}

		protected override void OnCrewAssigned(CrewSoul crewman)
		{
			// Crew who arrive already carrying the ammo count straight toward
			// AnticipatedAmmoDelivery; all others get a pickup booked for a full MaxPickUp from
			// _supplier.
			int carriedType = crewman.CarriedAmmo.QuantityOfType(AmmoType);
			if (carriedType <= 0)
			{
				var pickup = new ScheduledAmmoPickUp();
				pickup.Schedule(_supplier, _supplier.MaxPickUp);
				_scheduledPickups.Add(crewman, (pickup, _supplierDist));
				AnticipatedAmmoDelivery += pickup.Amount;
			}
			else
			{
				AnticipatedAmmoDelivery += carriedType;
			}
		}

		protected override void OnCrewUnassigned(CrewSoul crewman)
		{
			// Reverses what OnCrewAssigned added and also frees the crewman's place in the
			// supplier's queue.
			if (_scheduledPickups.TryGetValue(crewman, out var pickup))
			{
				AnticipatedAmmoDelivery -= pickup.Pickup.Amount;

				pickup.Pickup.AmmoSupplier.RemoveWaitingCrew(crewman);
				pickup.Pickup.Clear();
				_scheduledPickups.Remove(crewman);
			}
			else
			{
				AnticipatedAmmoDelivery -= crewman.CarriedAmmo.QuantityOfType(AmmoType);
			}
		}

		/// <summary>
		/// A supplier is saved as its part plus component ID, and both are resolved back into a
		/// storage when it is read.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		struct CrewSerialState
		{
			[Serialize] public CrewSoul Crewman;
			[Serialize] public Part SupplierPart;
			[Serialize] public ID<PartComponentRules> SupplierComponentID;
			[Serialize(Optional = true)] public float SupplierDistance;

			public AmmoStorage Supplier
			{
				get
				{
					// Resolves to null if the part is gone or its rules no longer have that
					// component.
					if (SupplierPart != null && SupplierPart.Rules.ComponentsByID.ContainsKey(SupplierComponentID))
						return SupplierPart.GetComponent<AmmoStorage>(SupplierComponentID);
					else
						return null;
				}
			}

			public CrewSerialState(CrewSoul crewman, BaseAmmoStorage supplier, float supplierDistance)
			{
				Crewman = crewman;
				SupplierPart = supplier?.Part;
				SupplierComponentID = supplier?.Rules.ID ?? default;
				SupplierDistance = supplierDistance;
			}
		}
	}
}
