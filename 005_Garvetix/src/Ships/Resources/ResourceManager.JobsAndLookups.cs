/*
 * Tracks a ship's resource jobs and totals, and answers how much of a resource there is, how much
 * room is left, and where it can be taken from or put. Manual transfer jobs and salvage jobs are
 * each kept in a list plus a dictionary that must stay in step; registering or removing a job also
 * updates Ship.Jobs and asks for a fixed-update refresh. Running totals (stored, held, in transit,
 * explicit and implicit capacity) change only by deltas and are combined on read by
 * GetResourceTotal, GetCapacityTotal and GetRemainingCapacity. Source and sink searches walk
 * storages, typed grid tiles and flex grid tiles, subtracting pickups or deliveries already
 * anticipated. GetBestReceivingSink then picks one sink and uses up its capacity in the list.
 */
using System.Collections.Immutable;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;

using Halfling.Pooling;

using Garvetix.Ships.Parts.Resources;

#nullable enable

namespace Garvetix.Ships.Resources;

/// <summary>
/// Manages the resources in and on a ship!
/// </summary>
internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
{
	/// <summary>
	/// Only jobs that cross ships are cleared. A job with a null source yields a null ship, so it
	/// is cleared too.
	/// </summary>
	public void ClearAllManualExternalTransferJobs()
	{
		using TempList<ResourceTransferJob> toClear = TempList<ResourceTransferJob>.Alloc();

		foreach (ResourceTransferJob job in _manualTransferJobs)
			if (job.Source?.Ship != Ship || job.Sink.Ship != Ship)
				toClear.Add(job);

		foreach (ResourceTransferJob job in toClear)
			RemoveManualTransferJob(job);
	}

	public void ClearAllManualTransferJobs()
	{
		// The loop runs backwards, so removing the current entry does not shift the indices still
		// to be visited.
		for (int i = _manualTransferJobs.Count - 1; i >= 0; i--)
			RemoveManualTransferJob(_manualTransferJobs[i]);
	}

	public ResourceTransferJob? GetManualTransferJob(CommandID manualID)
	{
		// When no job has this ID, TryGetValue leaves job null, and null is returned.
		_manualTransferJobsByID.TryGetValue(manualID, out ResourceTransferJob? job);
		return job;
	}

	public void RegisterCustomTransferJob(ResourceTransferJob job)
	{
		// The sink's info record gets every job. Only manual jobs go into the list and the ID
		// dictionary.
		ArgumentNullException.ThrowIfNull(job);

		var sinkInfo = GetSinkInfo(job.Sink);
		sinkInfo.RegisterJob(job);
		if (job.IsManual)
		{
			_manualTransferJobs.Add(job);
			// ManualID must hold a value for a manual job, or .Value throws. Dictionary.Add also
			// throws if another job already uses the ID.
			_manualTransferJobsByID.Add(job.ManualID!.Value, job);
		}
		Ship.Jobs.AddJob(job);
		// ManualJobAdded is raised for every registered job, manual or not.
		ManualJobAdded?.Invoke(job);
		SetNeedsRefreshFixedUpdatingEnabled();
	}



	public SalvageJob SalvagePart(Part part, HashSet<ID<ResourceRules>>? autoCollectResourceTypes, bool autoCancel, bool confirmed = false)
	{
		ArgumentNullException.ThrowIfNull(part);

		// There is at most one salvage job per part. Asking again for the same part updates the
		// existing job and does not create a second one.
		if (!_salvageJobsByPart.TryGetValue(part, out var job))
		{
			// A new job goes into the list, into the part dictionary and into Ship.Jobs, so the
			// three stay in step.
			job = new
			(
				part,
				autoCollectResourceTypes,
				autoCancel,
				false,
				new(true, confirmed)
			);
			_salvageJobs.Add(job);
			_salvageJobsByPart.Add(part, job);
			Ship.Jobs.AddJob(job);
		}

		else if (confirmed)
		{
			// For a confirmed request the job is taken out of Ship.Jobs, its Enabled and
			// AutoCancel are rebuilt from single values, and then it is added back.
			Ship.Jobs.RemoveJob(job, false);

			job.Enabled = new(true);
			job.AutoCancel = new(autoCancel);

			Ship.Jobs.AddJob(job);
		}

		else
		{
			// For an unconfirmed request only the displayed half changes. For example, AutoCancel
			// (false displayed, false confirmed) with autoCancel true becomes (true, false).
			job.Enabled = new(true, job.Enabled.Confirmed);
			job.AutoCancel = new(autoCancel, job.AutoCancel.Confirmed);
		}

		SetNeedsRefreshFixedUpdatingEnabled();

		return job;
	}

	public void RemoveSalvageJob(SalvageJob job)
	{
		ArgumentNullException.ThrowIfNull(job);

		// The non-short-circuit | makes both Remove calls run, so the list and the dictionary are
		// both cleaned even if only one held the job. If either lacked it, the method throws.
		if (!_salvageJobs.Remove(job) |
			!_salvageJobsByPart.Remove(job.SalvagePart))
		{
			throw new ArgumentException("The specified job was not registered with this ResourceManager.", nameof(job));
		}

		Ship.Jobs.RemoveJob(job, true);

		SetNeedsRefreshFixedUpdatingEnabled();
	}

	public void ClearAllSalvageJobs()
	{
		// The list is copied first, because RemoveSalvageJob removes from _salvageJobs.
		using var toClear = TempList<SalvageJob>.Alloc(_salvageJobs);

		foreach (var job in toClear)
			RemoveSalvageJob(job);
	}

	public SalvageJob? GetSalvageJob(Part part, MPValueType valueType)
	{
		ArgumentNullException.ThrowIfNull(part);

		// A job that is registered but not enabled in the requested view counts as absent, so the
		// method returns null.
		if (_salvageJobsByPart.TryGetValue(part, out var job) &&
			job.Enabled.GetValue(valueType))
		{
			return job;
		}

		return null;
	}

	public bool IsSalvaging(Part part, MPValueType valueType)
	{
		ArgumentNullException.ThrowIfNull(part);

		if (_salvageJobsByPart.TryGetValue(part, out var job) &&
			job.Enabled.GetValue(valueType))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Finished jobs are ignored, so a ship whose only salvage jobs are done returns false.
	/// </summary>
	public bool HasSalvageJobs(MPValueType valueType)
	{
		foreach (var job in _salvageJobs)
			if (job.Enabled.GetValue(valueType) && !job.GetFinished(false))
				return true;

		return false;
	}

	/// <summary>
	/// This is a lazy iterator, so nothing runs until enumeration starts. Count is read once at
	/// that point, so _salvageJobs must not shrink while the caller is iterating.
	/// </summary>
	public IEnumerable<SalvageJob> GetSalvageJobs(MPValueType valueType, bool onlyUnfinished = true)
	{
		int count = _salvageJobs.Count;
		for (int i = 0; i < count; i++)
		{
			var job = _salvageJobs[i];

			if (job.Enabled.GetValue(valueType) &&
				(!onlyUnfinished || !job.GetFinished(false)))
			{
				yield return job;
			}
		}
	}

	public void AutoCancelJobs(bool confirmed)
	{
		// The confirmed path cancels both kinds of job outright. The displayed path cancels
		// salvage jobs with Cancel(false) and, for transfers, only zeroes the displayed request.
		if (confirmed)
		{
			foreach (SalvageJob job in GetSalvageJobs(MPValueType.Confirmed))
				if (job.AutoCancel.Confirmed)
					job.Cancel(true);

			foreach (ResourceTransferJob job in _manualTransferJobs!)
				if (job.AutoCancel.Confirmed)
					job.Cancel(int.MaxValue);
		}
		else
		{
			foreach (SalvageJob job in GetSalvageJobs(MPValueType.Displayed))
				if (job.AutoCancel.Displayed)
					job.Cancel(false);

			foreach (ResourceTransferJob job in _manualTransferJobs!)
				if (job.AutoCancel.Displayed)
					job.ResourcesRequested = new(0, job.ResourcesRequested.Confirmed);
		}
	}



	public void UpdateStoredResourceTotal(ID<ResourceRules> resourceType, int delta)
		=> _storedResourceTotals.AddCount(resourceType, delta);

	public void UpdateCarriedResourceTotal(ID<ResourceRules> resourceType, int delta, Job? crewJob)
	{
		// Carried resources count as in transit only when the carrier's job is a transfer of this
		// same type whose Ship is set. For example, a crew member carrying iron for a water
		// transfer adds to the held total instead.
		if (crewJob is ResourceTransferJob { ResourceType: var jobResourceType } transferJob && jobResourceType == resourceType && transferJob.Ship is not null)
			_inTransitResourceTotals.AddCount(resourceType, delta);
		else
			_heldResourceTotals.AddCount(resourceType, delta);
	}

	/// <summary>
	/// The result is built from separate counters, and a missing entry counts as 0. With stored 10,
	/// held 2 and in transit 3, the defaults give 15. With deliveries 5 and pickups 4 also
	/// included, in transit is left out and the sum is 10 + 2 + 5 − 4 = 13.
	/// </summary>
	public int GetResourceTotal(ID<ResourceRules> resourceType,
		bool includeStored = true,
		bool includeCarried = true,
		bool includeOffShipCarried = false,
		bool includeAnticipatedDeliveries = false,
		bool includeAnticipatedPickups = false,
		MPValueType valueType = MPValueType.Confirmed)
	{
		int sum = 0;

		if (includeStored)
		{
			_storedResourceTotals.TryGetValue(resourceType, out int value);
			sum += value;
		}

		if (includeCarried)
		{
			_heldResourceTotals.TryGetValue(resourceType, out int value);
			sum += value;

			// When anticipated deliveries are included, they are counted in place of the
			// in-transit amount.
			if (!includeAnticipatedDeliveries)
			{
				_inTransitResourceTotals.TryGetValue(resourceType, out value);
				sum += value;
			}
		}

		if (includeOffShipCarried)
		{
			foreach (var soul in Ship.Crew.OffShipAssigned)
				sum += soul.CarriedResource.QuantityOfType(resourceType);
		}

		if (includeAnticipatedDeliveries)
		{
			_anticipatedResourceDeliveries.TryGetValue(resourceType, out var value);
			sum += value.GetValue(valueType);
		}

		if (includeAnticipatedPickups)
		{
			_anticipatedResourcePickups.TryGetValue(resourceType, out var value);
			sum -= value.GetValue(valueType);
		}

		return sum;
	}

	/// <summary>
	/// The result is deliveries minus pickups minus in transit. For example, 5 − 1 − 3 = 1.
	/// </summary>
	public int GetResourceNetAnticipated(ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed)
	{
		_anticipatedResourceDeliveries.TryGetValue(resourceType, out var deliveries);
		_anticipatedResourcePickups   .TryGetValue(resourceType, out var pickups);
		_inTransitResourceTotals      .TryGetValue(resourceType, out int inTransit);
		return deliveries.GetValue(valueType) - pickups.GetValue(valueType) - inTransit;
	}

	public void UpdateExplicitCapacityTotal(ID<ResourceRules>? resourceType, int delta)
	{
		// A null type is stored under the default ID, which holds the untyped (empty, any-type)
		// capacity that GetCapacityTotal reads with a null type. Each capacity dictionary is
		// locked on itself, for writes here and for reads in GetCapacityTotal.
		lock (_explicitCapacityTotals)
			_explicitCapacityTotals.AddCount(resourceType ?? default, delta);
	}

	public void UpdateImplicitCapacityTotal(ID<ResourceRules>? resourceType, int delta)
	{
		lock (_implicitCapacityTotals)
			_implicitCapacityTotals.AddCount(resourceType ?? default, delta);
	}

	/// <param name="includeUntyped">
	/// Only useful when <paramref name="resourceType"/> is non-null;
	/// If true, the value returned will include space in all storage that's empty
	/// and allows all resource types.
	/// </param>
	public int GetCapacityTotal(ID<ResourceRules>? resourceType,
		bool includeImplicit = true,
		bool includeUntyped = true,
		bool applyResourceLimit = true,
		IDictionary<ID<ResourceRules>, int>? plannedDelivery = null,
		MPValueType valueType = MPValueType.Confirmed)
	{
		int value;
		// The implicit or explicit total is chosen by includeImplicit. A type with no entry yields
		// 0.
		if (includeImplicit)
			lock (_implicitCapacityTotals)
				_implicitCapacityTotals.TryGetValue(resourceType ?? default, out value);
		else
			lock (_explicitCapacityTotals)
				_explicitCapacityTotals.TryGetValue(resourceType ?? default, out value);

		// The untyped count comes from a recursive call with a null type and includeUntyped false,
		// so that call cannot recurse again. The result is a number of untyped slots, which is
		// later scaled by this type's stack size.
		if (includeUntyped && resourceType is ID<ResourceRules> someResourceType)
		{
			// Count the empty (untyped) storage
			int untypedTotal = GetCapacityTotal(null, includeImplicit, false, false,
				null, valueType);

			if (plannedDelivery is not null)
			{
				// Subtract the untyped storage needed for the planned delivery of other resources
				foreach (var (otherResourceType, buying) in plannedDelivery)
				{
					if (someResourceType != otherResourceType)
					{
						var otherResourceRules = otherResourceType.GetResourceRules();

						// Here "stored" includes anticipated deliveries but excludes carried
						// resources.
						int stored = GetResourceTotal(otherResourceType, true, false, false, true, false, valueType);
						int typedCapacity = GetCapacityTotal(otherResourceType, includeImplicit, false, true, null, valueType);

						// The part of the delivery that doesn't fit into typed storage
						int resourcesMissing = Math.Max(buying + stored - typedCapacity, 0);

						// Each started stack occupies a whole untyped storage slot
						untypedTotal -= (resourcesMissing + otherResourceRules.MaxStackSize - 1) / otherResourceRules.MaxStackSize;
					}
				}
			}

			// A negative slot count is clamped to 0. For example, 3 slots left with MaxStackSize
			// 50 add 150.
			value += (Math.Max(untypedTotal, 0) *
				resourceType!.Value.GetResourceRules().MaxStackSize);
		}

		// The ship's per-type limit caps the result. A null type has no limit applied.
		if (applyResourceLimit && resourceType is not null)
		{
			int resourceLimit = Ship.Metadata.GetResourceLimit(resourceType.Value, valueType);
			value = Math.Min(value, resourceLimit);
		}

		return value;
	}

	public int GetDesired(ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed)
	{
		int limit = Ship.Metadata.GetResourceLimit(resourceType, valueType);
		// With a finite limit, the result is the smaller of the limit and the full capacity
		// (implicit plus untyped). Otherwise only the explicit typed capacity is used, with the
		// default value type.
		if (limit < int.MaxValue)
		{
			int capacity = GetCapacityTotal(resourceType, applyResourceLimit: false, valueType: valueType);
			return Math.Min(limit, capacity);
		}
		else
		{
			return GetCapacityTotal(resourceType, false, false, false);
		}
	}

	public int GetRemainingCapacity(ID<ResourceRules> resourceType,
		bool includeUntypedStorages,
		bool includeStored = true,
		bool includeCarried = true,
		bool includeOffShipCarried = false,
		bool includeAnticipatedDeliveries = false,
		bool includeAnticipatedPickups = false,
		bool applyResourceLimit = true, 
		IDictionary<ID<ResourceRules>, int>? plannedDelivery = null,
		MPValueType valueType = MPValueType.Confirmed)
	{
		int quantityUsed = GetResourceTotal(
			resourceType, 
			includeStored, 
			includeCarried,
			includeOffShipCarried,
			includeAnticipatedDeliveries,
			includeAnticipatedPickups,
			valueType);

		// Manually readd the planned delivery of this very resource.
		// That's because it lowers GetResourceTotal() but the
		// capacity total is *also* calculated with that delivery
		// accounted for and reserved non-optimally.
		if (plannedDelivery is not null)
			quantityUsed += plannedDelivery.GetCount(resourceType);

		// includeUntypedStorages drives both includeImplicit and includeUntyped. For example,
		// capacity 120 with 70 used gives 50, and the result can be negative.
		int capacity = GetCapacityTotal(
			resourceType,
			includeUntypedStorages,
			includeUntypedStorages,
			applyResourceLimit,
			plannedDelivery,
			valueType);

		return capacity - quantityUsed;
	}

	/// <summary>
	/// The net amount moving from this ship to toShip is read from both ships' manual job lists.
	/// Outgoing requests add and incoming requests subtract, so 8 out and 3 back gives 5.
	/// </summary>
	public int GetRequestedManualTransferTo(ID<ResourceRules> resourceType, Ship toShip, MPValueType valueType = MPValueType.Confirmed)
	{
		ArgumentNullException.ThrowIfNull(toShip);

		int total = 0;
		void _CountJob(ResourceTransferJob job)
		{
			if (job.ResourceType == resourceType)
			{
				if (job.Source?.Ship == Ship && job.Sink.Ship == toShip)
					total += job.ResourcesRequested.GetValue(valueType);

				else if (job.Source?.Ship == toShip && job.Sink.Ship == Ship)
					total -= job.ResourcesRequested.GetValue(valueType);
			}
		}

		foreach (var job in _manualTransferJobs)
			_CountJob(job);

		foreach (var job in toShip.Resources._manualTransferJobs)
			_CountJob(job);

		return total;
	}



	public void GetAllAvailableResourceSources(
		ID<ResourceRules> resourceType,
		MPValueType valueType,
		List<(IResourceSource source, int quantity)> sources,
		bool includeAnticipatedPickups = true,
		Ship? perspectiveShip = null,
		bool sortBestFirst = false)
	{
		void _TryAddSource(IResourceSource source)
		{
			if (source.ResourceType == resourceType && source.IsValidManualResourceSource)
			{
				// Pickups are taken from the perspective ship's bookkeeping, which defaults to
				// this ship. Only sources with a positive amount left are listed.
				int anticipatedPickups = includeAnticipatedPickups ? (perspectiveShip ?? Ship).Resources.GetAnticipatedPickUp(source, valueType) : 0;
				int quantity = source.Resources - anticipatedPickups;
				if (quantity > 0)
					sources.Add(new(source, quantity));
			}
		}

		if (sources is null)
			throw new ArgumentNullException(nameof(sources));

		// Typed grids are skipped here because the next loop adds them tile by tile.
		foreach (var tank in BaseResourceStorage.GetAllSuppliersOnShip(Ship))
			if (tank.ResourceType == resourceType && tank is not TypedResourceGrid)
				_TryAddSource(tank);

		foreach (var grid in TypedResourceGrid.GetAllOnShip(Ship))
			if (grid.ResourceType == resourceType)
				foreach (var tile in grid)
					_TryAddSource(tile);

		// Flex grid tiles are not filtered by type here; _TryAddSource checks each tile's type.
		foreach(var grid in FlexResourceGrid.GetAllOnShip(Ship))
			foreach (var tile in grid)
				_TryAddSource(tile);

		if (sortBestFirst)
			sources!.Sort(CompareSourcesForTaking);
	}

	public void GetAllAvailableResourceSinks(ID<ResourceRules> resourceType,
		MPValueType valueType,
		ICollection<(IResourceSink sink, int capacity)> sinks,
		bool includeAnticipatedDeliveries = true,
		bool excludeDeconstructionQueued = false,
		bool ignoreAllowManualReceiveToggles = true,
		Ship? perspectiveShip = null)
	{
		void _TryAddSink(IResourceSink sink)
		{
			ID<ResourceRules>? sinkResourceType = ignoreAllowManualReceiveToggles ?
				sink.GetResourceType(valueType) :
				sink.GetManualReceivableResourceType(valueType);
			// A sink of the default type (accepting any type) passes, as does a sink of the
			// requested type. For example, a water tank is rejected when iron is requested, but an
			// empty flex tile is accepted.
			if (sinkResourceType != resourceType && sinkResourceType != default(ID<ResourceRules>))
			{
				return;
			}
			if (excludeDeconstructionQueued && sink.Part is { } part
				&& Ship.OptionalConstructionManager?.IsDeconstructionQueued(part, true) == true)
			{
				return;
			}
			int anticipatedDeliveries =
				includeAnticipatedDeliveries ?
				(perspectiveShip ?? Ship).Resources.GetAnticipatedDelivery(sink, valueType) : 0;

			// Deliveries already promised reduce the room. For example, 40 free with 15
			// anticipated leaves 25 listed, while 10 free with 15 anticipated is dropped.
			int remainingCapacity = sink.GetRemainingCapacity(resourceType, false) - anticipatedDeliveries;

			if (remainingCapacity > 0)
				sinks.Add(new(sink, remainingCapacity));
		}

		if (sinks is null)
			throw new ArgumentNullException(nameof(sinks));

		// Construction sinks are listed first whenever the ship has a ConstructionManager.
		if (Ship.OptionalConstructionManager is ConstructionManager constructionManager)
		{
			using var availableSinks = TempList<IResourceSink>.Alloc();
			constructionManager.GetAllConstructionSinks(resourceType, availableSinks);
			foreach (var sink in availableSinks!)
				_TryAddSink(sink);
		}

		foreach (var tank in BaseResourceStorage.GetAllSuppliersOnShip(Ship))
			if (tank.ResourceType == resourceType && tank is not TypedResourceGrid)
				_TryAddSink(tank);

		foreach (var grid in TypedResourceGrid.GetAllOnShip(Ship))
			if (grid.ResourceType == resourceType)
				foreach (var tile in grid)
					_TryAddSink(tile);

		foreach (var grid in FlexResourceGrid.GetAllOnShip(Ship))
			foreach (var tile in grid)
				_TryAddSink(tile);
	}

	public void SearchAllAvailableResourceSources(Ship sinkShip, ID<ResourceRules> resourceType, MPValueType valueType,
		ICollection<(IResourceSource source, int quantity, float distance)> sources, Ship? perspectiveShip = null)
	{
		if (sinkShip is null)
			throw new ArgumentNullException(nameof(sinkShip));

		foreach (var tank in BaseResourceStorage.GetAllSuppliersOnShip(Ship))
			if (tank is not TypedResourceGrid)
				TryTake(tank);

		foreach (var grid in TypedResourceGrid.GetAllOnShip(Ship))
			foreach (var tile in grid)
				TryTake(tile);

		foreach (var grid in FlexResourceGrid.GetAllOnShip(Ship))
			foreach (var tile in grid)
				TryTake(tile);

		// Each source is judged as for a manual transfer: of the type, valid, reachable from
		// outside or through an airlock, with something left after the promised pickups, and
		// ranked by its distance to the sink ship.
		void TryTake(IResourceSource source)
			=> CollectManualSource(source, resourceType, perspectiveShip, valueType, sinkShip, sources);
	}

	public void SearchAllAvailableResourceSinks(Ship sourceShip, ID<ResourceRules> resourceType, MPValueType valueType,
		ICollection<(IResourceSink sink, int remainingCapacity, float distance)> sinks, Ship? perspectiveShip = null)
	{
		if (sourceShip is null)
			throw new ArgumentNullException(nameof(sourceShip));

		foreach (var tank in BaseResourceStorage.GetAllSuppliersOnShip(Ship))
		{
			// Typed grids are skipped here because they are listed tile by tile in the next loop.
			if (tank is not TypedResourceGrid)
			{
				TryAdd(tank);
			}
		}

		foreach (var grid in TypedResourceGrid.GetAllOnShip(Ship))
			foreach (var tile in grid)
				TryAdd(tile);

		foreach (var grid in FlexResourceGrid.GetAllOnShip(Ship))
			foreach (var tile in grid)
				TryAdd(tile);

		// Each sink is judged as for a manual transfer: taking the type, reachable from outside
		// or through an airlock, with room left after the promised deliveries, and ranked by its
		// distance to the source ship.
		void TryAdd(IResourceSink sink)
			=> CollectManualSink(sink, resourceType, perspectiveShip, valueType, sourceShip, sinks);
	}

	public IResourceSink? GetBestReceivingSink(
		IResourceSource source,
		int quantity,
		MPValueType valueType,
		out int bestCapacity,
		bool allowDifferentShips = true,
		bool allowAirlockTraversal = true,
		bool excludeDeconstructionQueued = false,
		bool ignoreAllowManualReceiveToggles = true)
	{
		ArgumentNullException.ThrowIfNull(source);

		// Just find all available sinks and delegate to the other method lol
		using var availableSinks = TempList<(IResourceSink sink, int capacity)>.Alloc();
		// No perspectiveShip is passed, so anticipated deliveries come from this ship's own
		// records.
		GetAllAvailableResourceSinks(
			source.ResourceType,
			valueType,
			availableSinks,
			includeAnticipatedDeliveries : true,
			excludeDeconstructionQueued  : excludeDeconstructionQueued,
			ignoreAllowManualReceiveToggles : ignoreAllowManualReceiveToggles);
		return GetBestReceivingSink(
			source,
			quantity,
			valueType,
			out bestCapacity,
			availableSinks,
			allowDifferentShips,
			allowAirlockTraversal);
	}

	public IResourceSink? GetBestReceivingSink(
		IResourceSource source,
		int quantity,
		MPValueType valueType,
		out int bestCapacity,
		List<(IResourceSink sink, int capacity)> availableSinks,
		bool allowDifferentShips = true,
		bool allowAirlockTraversal = true)
	{
		ArgumentNullException.ThrowIfNull(source);

		int bestReachableSinkIndex = -1;
		// The scan runs from the end of the list. A candidate replaces the current best only when
		// the comparison is strictly below 0, so on a tie the entry found first, which has the
		// higher index, is kept.
		for (int i = availableSinks.Count - 1; i >= 0; i--)
		{
			var current = availableSinks[i];
			if (source.IsSinkReachable(current.sink, allowDifferentShips, allowAirlockTraversal))
			{
				// isCrossingShips depends only on the source, so it has the same value for every
				// candidate.
				bool isCrossingShips = source.Ship != Ship;
				if (bestReachableSinkIndex < 0 || ComparesSinksForReceiving(current, availableSinks[bestReachableSinkIndex], quantity, isCrossingShips) < 0)
					bestReachableSinkIndex = i;
			}
		}

		if (bestReachableSinkIndex >= 0)
		{
			var (bestSink, capacity) = availableSinks[bestReachableSinkIndex];
			// bestCapacity reports the capacity before this quantity is subtracted.
			bestCapacity = capacity;

			// Subtract capacity
			capacity -= quantity;
			if (capacity <= 0)
			{
				availableSinks.RemoveAt(bestReachableSinkIndex);
			}
			else
			{
				availableSinks[bestReachableSinkIndex] = (bestSink, capacity);
			}
			return bestSink;
		}
		else
		{
			// If no sink is reachable, bestCapacity is 0 and the method returns null, leaving the
			// list unchanged.
			bestCapacity = 0;
			return null;
		}
	}

}
