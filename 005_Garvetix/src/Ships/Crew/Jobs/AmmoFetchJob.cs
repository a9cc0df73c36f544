/*
 * Runs a crew job that carries ammo of a consumer part's type from another ammo storage on the
 * ship to that consumer. DesiredCrew, validity, destination and search origin all call
 * GetAmmoSupplier, which keeps one cached supplier and searches again when none is cached or the
 * ship's search interval has passed. A crewman carrying the ammo type is sent to the consumer, and
 * any other crewman is sent to the supplier. When a crewman arrives, OnArrived either delivers the
 * ammo or loads it. If loading fails, it may park him in place for a wait scaled by distance and
 * recorded in _crewWaiting, which is cleared when he is unassigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Timing;
using Garvetix.Crew;

namespace Garvetix.Ships.Crew.Jobs {
internal class AmmoFetchJob : Job, IAmmoJob
{
	override public Part Part
	{
		get { return _consumer.Part; }
	}

	override public int DesiredCrew
	{
		get
		{
			// No crew is wanted when undesired ammo is disallowed and the desire toggle is off, or
			// when no supplier is found; the GetAmmoSupplier call here may also refresh the cache.
			if ((!_consumer.Rules.AllowMinPriorityUndesiredAmmo &&!_consumer.AmmoDesireToggledOn) ||
				GetAmmoSupplier().Supplier == null)
			{
				return 0;
			}

			// Sums the consumer with any additional storage listed for job priority, and a null
			// list counts as zero.
			var currentAmmo = _consumer.Ammo +
				(_consumer.AdditionalStorageForJobPriority?.Sum(s => s.Ammo) ?? 0);
			var maxAmmo = _consumer.Rules.MaxAmmo +
				(_consumer.AdditionalStorageForJobPriority?.Sum(s => s.MaxAmmo) ?? 0);
			// Subtracting ResupplyThreshold - 1 means crew are only wanted once the gap reaches
			// the threshold. Example: max 20, current 12, threshold 5 gives 20 - 12 - 4 = 4, and
			// MaxCarried 3 gives ceiling(4/3) = 2 crew.
			var ammoRoom = maxAmmo - currentAmmo -
				(_consumer.Rules.ResupplyThreshold - 1);

			if (ammoRoom > 0)
			{
				return (int)Mathx.Ceiling(
					(double)ammoRoom / _consumer.AmmoTypeRules.MaxCarried);
			}
			return 0;
		}
	}

	ID<AmmoRules> IAmmoJob.AmmoTypeID => _consumer.Rules.AmmoType;

	public AmmoFetchJob(AmmoConsumer consumer)	
	{
		if (consumer == null)
		{
			throw new ArgumentNullException(nameof(consumer));
		}

		_consumer = consumer;
		// Removes a crewman's pending wait entry when he leaves this job.
		CrewmanUnassigned += OnUnassigned;
	}

	override public bool CanAssignCrewman(Crewman crewman)
	{
		// The check applies only while a supplier is cached, and it compares the other job's
		// consumer part with this job's cached supplier part.
		if (_cachedSupplier != null &&
			crewman.Job is AmmoFetchJob fetchJob && fetchJob.Part ==
			_cachedSupplier.Part)
		{
			//we don't want two crew members grabbing from the same
			//perdium generator or ammo rack.
			return false;
		}
		return true;
	}

	override public bool IsCurrentlyValidFor(Crewman crewman)
	{
		if (crewman == null)
		{
			throw new ArgumentNullException(nameof(crewman));
		}

		if (!_consumer.Rules.AllowMinPriorityUndesiredAmmo &&
			!_consumer.AmmoDesireToggledOn)
		{
			return false;
		}

		// A crewman already carrying the type stays valid whatever the suppliers are, so his
		// delivery can finish.
		if (crewman.CarriedAmmo.QuantityOfType(_consumer.Rules.AmmoType) > 0)
		{
			return true;
		}

		// GetAmmoSupplier refreshes _cachedSupplier, which the path check reads; the crewman must
		// be able to path from his current cell to that supplier's part.
		var supplier = GetAmmoSupplier().Supplier;
		return supplier != null &&
			crewman.CurrentPart.IsPathContiguousWith(crewman.CurrentCell, _cachedSupplier.Part);
	}

	override public Destination? GetDestination(Crewman crewman)
	{
		if (crewman == null)
		{
			throw new ArgumentNullException(nameof(crewman));
		}

		var carriedAmmo = crewman.CarriedAmmo;
		if (carriedAmmo.QuantityOfType(_consumer.Rules.AmmoType) > 0)
		{
			return new Destination(_consumer.Part.PhysicalRect);
		}

		// The cell from the path search is preferred, and the supplier's rect is used when the
		// supplier came from the contiguity search, which gives no cell.
		var (ammoSupplier, ammoSupplierCell, dist) = GetAmmoSupplier();
		if (ammoSupplier != null)
		{
			if (ammoSupplierCell.HasValue)
			{
				return new Destination(ammoSupplierCell.Value);
			}

			return new Destination(ammoSupplier.Part.PhysicalRect);
		}

		return null;
	}

	override public IntRect? GetSearchOrigin(out float distanceToOrigin)
	{
		// The search starts at the supplier with its search distance, or at the consumer with
		// distance zero when there is none.
		var (ammoSupplier, _, dist) = GetAmmoSupplier();
		if (ammoSupplier != null)
		{
			distanceToOrigin = dist;
			return ammoSupplier.Part.PhysicalRect;
		}
		
		distanceToOrigin = 0;
		return _consumer.Part.PhysicalRect;
	}

	override public int? GetPriorityFor(Role role)
	{
		// With the toggle off, the job is either minimum priority 0 or unavailable. With it on,
		// the role's value for PriorityKey is used, or the rules' default if the role has none,
		// and a value of zero or less makes the job unavailable.
		if (!_consumer.AmmoDesireToggledOn)
		{
			if (_consumer.Rules.AllowMinPriorityUndesiredAmmo)
				return 0;
			return null;
		}

		if (!role.Priorities.TryGetValue(_consumer.Rules.PriorityKey,
				out var priority))
		{
			priority = _consumer.Rules.DefaultPriority;
		}

		if (priority <= 0)
		{
			return null;
		}

		return priority;
	}

	override public string GetDebugText(Crewman crewman)
	{
		return base.GetDebugText(crewman) +
			$"\nPart: {_consumer.Part.Rules.ID}\nAmmo Type: {_consumer.Rules.AmmoType}";
	}

	override public string ToString()
	{
		return base.ToString() + " for " + _consumer.Part;
	}
	
	override public string GetJobName(Crewman c)
	{
		// Chooses the deliver or fetch wording by whether the crewman carries the type, and
		// XML-escapes both names before formatting.
		if (c.CarriedAmmo.QuantityOfType(_consumer.AmmoType) > 0)
			return Strings.FormatText("Jobs/AmmoDeliverFmt", _consumer.AmmoTypeRules.NameKey.Text.EscapeForXml(), Part.Rules.NameKey.Text.EscapeForXml());
		return Strings.FormatText("Jobs/AmmoGetFmt", _consumer.AmmoTypeRules.NameKey.Text.EscapeForXml(), Part.Rules.NameKey.Text.EscapeForXml());
	}

	private void OnUnassigned(Job job, Crewman crewman)
	{
		_crewWaiting.Remove(crewman);
	}

	override protected void OnArrived(Crewman crewman, out Destination? newDest)
	{
		if (crewman == null)
		{
			throw new ArgumentNullException(nameof(crewman));
		}

		var carriedAmmo = crewman.CarriedAmmo;
		if (carriedAmmo.QuantityOfType(_consumer.Rules.AmmoType) > 0)
		{
			// Hands over everything carried, then assumes every other assigned crewman brings a
			// full load. Example: MaxAmmo 20, Ammo 10, two crew, MaxCarried 3 gives 20 - 13 = 7;
			// with threshold 5 he continues, otherwise he is unassigned.
			_consumer.ReceiveAmmo(crewman, int.MaxValue);
			var carryingAmmo = _consumer.AmmoTypeRules.MaxCarried * (AssignedCrew.Count - 1);
			var currentAmmo = _consumer.Ammo + carryingAmmo;
			var freeSpace = _consumer.Rules.MaxAmmo - currentAmmo;

			if (freeSpace >= _consumer.Rules.ResupplyThreshold)
			{
				newDest = GetDestination(crewman);
			}
			else
			{
				UnassignCrewman(crewman);
				newDest = null;
			}
			return;
		}

		var minWaitTime = Time.Zero;

		// Tries each storage of the type on the crewman's current part, and the first successful
		// GiveAmmo sends him to the consumer. Each failing storage overwrites minWaitTime, so the
		// last one wins.
		foreach (var storage in BaseAmmoStorage.GetAllOfTypeOnPart(_consumer.Rules.AmmoType, crewman.CurrentPart))
		{
			if (storage is AmmoStorage ammoStorage)
			{
				var loaded = ammoStorage.GiveAmmo(crewman, int.MaxValue);
				if (loaded)
				{
					newDest = GetDestination(crewman);
					_crewWaiting.Remove(crewman);
					return;
				}
				minWaitTime = ammoStorage.Rules.WaitPerDistToNextClosest;
			}
		}
		
		var firstWaitTime = true;

		// An unexpired wait keeps the crewman on his part. Once it expires, the entry is removed
		// and firstWaitTime becomes false, so he heads to a supplier instead of waiting again.
		if (_crewWaiting.TryGetValue(crewman, out var waitTimeTarget))
		{
			if (crewman.Sim.LogicalTime >= waitTimeTarget)
			{
				_crewWaiting.Remove(crewman);
				firstWaitTime = false;
			}
			else
			{
				newDest = new Destination(crewman.CurrentPart.PhysicalRect);
				return;
			}
		}

		// Unlike the cached search, this one starts from the crewman's part, needs ammo actually
		// present and accounts for traffic.
		var (newSupplier, _, newSupplierDist) = GetAmmoSupplierUncached(
			crewman.CurrentPart, requireActualAmmo: true, useTraffic: true);
		if (newSupplier != null)
		{
			if (firstWaitTime && minWaitTime > Time.Zero)
			{
				// Example: a wait per distance of 0.5 and a distance of 4 give a wait of 2.
				var waitTime = (Time)((float)minWaitTime * newSupplierDist);
				_crewWaiting.Add(
					crewman, crewman.Sim.LogicalTime + waitTime);

				newDest = new Destination(crewman.CurrentPart.PhysicalRect);
			}
			else
			{
				newDest = new Destination(newSupplier.Part.PhysicalRect);
			}
		}
		else
		{
			// With no stocked supplier he stays put, and the next arrival retries.
			newDest = new Destination(crewman.CurrentPart.PhysicalRect);
		}
	}

	private (AmmoStorage Supplier, IntVector2? Cell, float Dist) GetAmmoSupplier()
	{
		if (_cachedSupplier != null)
		{
			// The cache is dropped when the supplier is on another ship, no longer expects to give
			// ammo, or has lost its path to the consumer.
			if (_cachedSupplier.Ship != Ship ||
				!_cachedSupplier.CanGiveAmmoAnticipated ||
				!_cachedSupplier.Part.IsPathContiguousWith(_consumer.Part))
			{
				_cachedSupplier = null;
			}
		}

		var simTime = Ship.Sim.LogicalTime;
		// While a supplier is cached, a search runs only after SupplierSearchInterval; with none
		// cached, every call searches.
		if (_cachedSupplier == null || simTime > _lastSupplierSearchTime + Ship.Rules.SupplierSearchInterval)
		{
			var (newSupplier, newSupplierCell, newSupplierDist) = 
				GetAmmoSupplierUncached(_consumer.Part, requireActualAmmo: false,
					useTraffic: false);
			if (newSupplier != null)
			{
				_cachedSupplier = newSupplier;
				_cachedSupplierCell = newSupplierCell;
				_cachedSupplierDist = newSupplierDist;
			}
			_lastSupplierSearchTime = simTime;
		}

		return (_cachedSupplier, _cachedSupplierCell, _cachedSupplierDist);
	}

	private (AmmoStorage Supplier, IntVector2? Cell, float Dist) GetAmmoSupplierUncached(Part searchFrom,
		bool requireActualAmmo, bool useTraffic)
	{
		bool _ValidateSupplier(AmmoStorage supplier)
		{
			// Rejects storage sharing the consumer's rules, and when requireActualAmmo is set it
			// also requires ammo present now.
			return supplier.Rules != _consumer.Rules &&
				supplier.CanGiveAmmoAnticipated &&
				(!requireActualAmmo || supplier.Ammo > 0);
		}

		//first do a BFS and look for battle point defence generators and ammo racks that can immediately
		//give some ammo to the crewman, which might not be attached to said generators.
		foreach (var (supplierPart, dist, cell) in Ship.Paths.SearchPartsFrom(
				         searchFrom.PhysicalRect, useTraffic: useTraffic,
				         Ship.Rules.MaxPartSearchIterations))
		{
			foreach (var storage in BaseAmmoStorage.GetAllOfTypeOnPart(_consumer.AmmoType, supplierPart))
			{
				if (storage is AmmoStorage ammoStorage && _ValidateSupplier(ammoStorage))
				{
					return (ammoStorage, cell, dist);
				}
			}
		}

		//now check for non-BFS paths.
		foreach (var (supplier, dist) in Ship.PathContiguity.SearchAmmoSuppliersOfTypeFrom(
				         _consumer.AmmoType, searchFrom, int.MaxValue))
		{
			if (_ValidateSupplier(supplier))
			{
				// Contiguity matches have no cell and a scaled distance, so 0 or 1 becomes 10 and
				// 3 becomes 30.
				return (supplier, null, Mathx.Max(dist, 1) * 10);
			}
		}
		
		return (null, null, float.PositiveInfinity);
	}

	override protected int GetTypeIntegrityHash()
	{
		unchecked
		{
			var hash = 49264;
			
			return hash;
		}
	}

	private AmmoStorage _cachedSupplier;
	private IntVector2? _cachedSupplierCell;
	private float _cachedSupplierDist;
	private Time _lastSupplierSearchTime = Time.MinValue;
	/// <summary>
	/// Maps each waiting crewman to the logical time at which his wait ends.
	/// </summary>
	private readonly Dictionary<Crewman, Time> _crewWaiting = new();

	private readonly AmmoConsumer _consumer;
}
}
