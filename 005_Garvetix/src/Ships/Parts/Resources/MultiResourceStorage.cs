/*
 * Presents several child resource stores as one store and splits every add or remove among them
 * according to a mode chosen in the rules. The children are resolved from the part by ID when the
 * component is added, and more can join or leave later through the buff proxy. Sums of Resources
 * and MaxResources are cached as nullable fields, and the children's change events clear them.
 * Each add or remove first works out a delta per child in a dictionary, then applies all deltas
 * and raises a single ResourcesChanged. Anticipated resources from outside sources are split
 * across the children with the same add mode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Pooling;

namespace Garvetix.Ships.Parts.Resources;

internal class MultiResourceStorage : BaseResourceStorage
{
	/// <summary>
	/// Chooses which per-store quantity GetCapacity reads. The same value serves as the room a
	/// store has for a delta and as a weight in proportional splits.
	/// </summary>
	private enum CapacityMode
	{
		TotalCapacity,
		RemainingCapacity,
		Resources
	}

	private readonly List<IResourceStorage> _storages = new List<IResourceStorage>();

	/// <summary>
	/// Exists only when the rules set ViaBuffs. Stores it reports are joined to and dropped from
	/// _storages through the two callbacks given to it.
	/// </summary>
	private readonly BuffMultiProxyHandler<IResourceStorage> _viaBuffs;

	/// <summary>
	/// Null means stale. These caches are filled on read and cleared by the child change handlers.
	/// </summary>
	private int? _cachedResources;

	private int? _cachedMaxResources;

	/// <summary>
	/// The anticipated total that _cachedAnticipatedResourceDeltas was last split for. While it is
	/// null, the next query always splits again.
	/// </summary>
	private int? _cachedTotalAnticipatedResources;

	/// <summary>
	/// Set while deltas are applied to children, so that their ResourcesChanged events clear caches
	/// without each one raising this store's event.
	/// </summary>
	private bool _suppressResourcesChanged;

	/// <summary>
	/// Each child's share of the anticipated total, as computed by the add mode. Reads and rebuilds
	/// happen under a lock on this dictionary.
	/// </summary>
	private readonly Dictionary<IResourceStorage, int> _cachedAnticipatedResourceDeltas = new Dictionary<IResourceStorage, int>();

	public override event EventHandler<EventArgs> MaxResourcesChanged;

	public MultiResourceStorageRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return Unsafe.As<MultiResourceStorageRules>(base.Rules);
		}
	}

	public override int Resources
	{
		get
		{
			// A child changing its amount clears this cache, so the sum is only recomputed after a
			// change.
			if (!_cachedResources.HasValue)
			{
				int sum = 0;
				for (int i = 0; i < _storages.Count; i++)
				{
					sum += _storages[i].Resources;
				}
				_cachedResources = sum;
			}
			return _cachedResources.Value;
		}
		set
		{
			// Turns the target into a signed delta. For example, holding 30 and setting 50 calls
			// AddResources(20), while setting 10 removes 20. The result can fall short of the
			// target if the children lack room or resources.
			AddResources(value - Resources);
		}
	}

	public override int MaxResources
	{
		get
		{
			if (!_cachedMaxResources.HasValue)
			{
				int sum = 0;
				for (int i = 0; i < _storages.Count; i++)
				{
					sum += _storages[i].MaxResources;
				}
				_cachedMaxResources = sum;
			}
			return _cachedMaxResources.Value;
		}
	}

	public override int AnticipatedResources
	{
		// Summed fresh on every read, with no cache.
		get
		{
			int sum = 0;
			for (int i = 0; i < _storages.Count; i++)
			{
				sum += _storages[i].AnticipatedResources;
			}
			return sum;
		}
	}

	public override int ResourcesReadyToUse
	{
		get
		{
			int sum = 0;
			for (int i = 0; i < _storages.Count; i++)
			{
				sum += _storages[i].ResourcesReadyToUse;
			}
			return sum;
		}
	}

	public MultiResourceStorage(MultiResourceStorageRules rules)
		: base(rules)
	{
		if (Rules.ViaBuffs != null)
		{
			_viaBuffs = new BuffMultiProxyHandler<IResourceStorage>(Rules.ViaBuffs, OnViaBuffStorageAdded, OnViaBuffStorageRemoved);
		}
	}

	/// <summary>
	/// Positive amounts go through the add mode and negative ones through the remove mode. Zero
	/// does nothing and raises no event.
	/// </summary>
	public override void AddResources(int amount)
	{
		if (amount > 0)
		{
			DoAddResources(amount);
		}
		else if (amount < 0)
		{
			DoSubtractResources(-amount);
		}
	}

	/// <summary>
	/// Answers a child that has this store registered as one of its anticipated resource sources.
	/// </summary>
	public override int GetAnticipatedResourcesFor(IResourceStorage storage)
	{
		IReadOnlyList<IAnticipatedResourceSource> anticipatedResourceSources = GetAnticipatedResourceSources();
		if (anticipatedResourceSources == null || anticipatedResourceSources.Count == 0)
		{
			return 0;
		}
		int totalAnticipated = 0;
		for (int i = 0; i < anticipatedResourceSources.Count; i++)
		{
			// Each source is asked about this combined store, not the child. The sum is then split
			// across the children by the add mode.
			totalAnticipated += anticipatedResourceSources[i].GetAnticipatedResourcesFor(this);
		}
		lock (_cachedAnticipatedResourceDeltas)
		{
			int delta;
			// The split is redone only when the total changes or a cache was cleared. Under
			// DistributeRandomly, a child's share therefore stays fixed between those events.
			if (_cachedTotalAnticipatedResources != totalAnticipated)
			{
				_cachedAnticipatedResourceDeltas.Clear();
				CalculateAddResourceDeltas(totalAnticipated, _cachedAnticipatedResourceDeltas);
				_cachedTotalAnticipatedResources = totalAnticipated;
			}
			// A child that gets no share in the split reports 0.
			_cachedAnticipatedResourceDeltas.TryGetValue(storage, out delta);
			return delta;
		}
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		for (int i = 0; i < _storages.Count; i++)
		{
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_storages[i], $"#{i}");
		}
		if (_viaBuffs != null)
		{
			for (int j = 0; j < _viaBuffs.ProxiedComponents.Count; j++)
			{
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_viaBuffs.ProxiedComponents[j], "via buff");
			}
		}
	}

	/// <summary>
	/// Resolves each listed component ID on the part and subscribes to its events. It also
	/// registers this store as an anticipated source so the child will call
	/// GetAnticipatedResourcesFor.
	/// </summary>
	protected sealed override void OnAddedToPart2(Part part)
	{
		if (Rules.ResourceStorages != null)
		{
			for (int i = 0; i < Rules.ResourceStorages.Length; i++)
			{
				IResourceStorage storage = part.GetComponent<IResourceStorage>(Rules.ResourceStorages[i]);
				storage.ResourcesChanged += OnStorageResourcesChanged;
				storage.MaxResourcesChanged += OnStorageMaxResourcesChanged;
				storage.AddAnticipatedResourceSource(this);
				_storages.Add(storage);
			}
		}
		// Calling the handlers directly clears every cache and raises both events once, after all
		// children are wired.
		OnStorageResourcesChanged(null, null);
		OnStorageMaxResourcesChanged(null, null);
	}

	protected sealed override void OnRemovedFromPart2(Part part)
	{
		// The buff proxy is detached before the listed children are unsubscribed and cleared.
		_viaBuffs?.OnPartDetaching(part);
		for (int i = 0; i < _storages.Count; i++)
		{
			IResourceStorage storage = _storages[i];
			storage.ResourcesChanged -= OnStorageResourcesChanged;
			storage.MaxResourcesChanged -= OnStorageMaxResourcesChanged;
			storage.RemoveAnticipatedResourceSource(this);
		}
		_storages.Clear();
	}

	protected sealed override void OnPartAttached2()
	{
		_viaBuffs?.OnPartAttached(base.Part);
	}

	protected sealed override void OnPartDetaching2()
	{
		_viaBuffs?.OnPartDetaching(base.Part);
	}

	/// <summary>
	/// Deltas are all worked out before any child changes. Any amount left over after every child
	/// is full is not stored anywhere.
	/// </summary>
	private void DoAddResources(int total)
	{
		using TempDictionary<IResourceStorage, int> resourceDeltas = TempDictionary<IResourceStorage, int>.Alloc();
		CalculateAddResourceDeltas(total, resourceDeltas);
		if (resourceDeltas.Count > 0)
		{
			_suppressResourcesChanged = true;
			foreach (KeyValuePair<IResourceStorage, int> delta in (Dictionary<IResourceStorage, int>)resourceDeltas)
			{
				delta.Key.AddResources(delta.Value);
			}
			_suppressResourcesChanged = false;
			// A single event follows the whole batch, because the child events were suppressed.
			OnResourcesChanged();
			if (Rules.CycleStorageOnAdd)
			{
				// Rotation happens only after an add that changed something, so an add that places
				// nothing leaves the order unchanged.
				CycleStorages();
			}
		}
	}

	/// <summary>
	/// total is a local copy that the local function captures. Each placement lowers it, which
	/// stops the loops that check total &gt; 0.
	/// </summary>
	private void CalculateAddResourceDeltas(int total, Dictionary<IResourceStorage, int> resourceDeltas)
	{
		// Adds to any delta already held for the store, so a store can receive several placements
		// in one split.
		void _AddResources(IResourceStorage storage, int resources)
		{
			resourceDeltas.TryGetValue(storage, out var delta);
			delta += resources;
			resourceDeltas[storage] = delta;
			total -= resources;
		}

		MultiResourceStorageMode addMode = Rules.AddMode;
		switch (addMode)
		{
		case MultiResourceStorageMode.InOrder:
			{
				for (int j = 0; j < _storages.Count; j++)
				{
					if (total <= 0)
					{
						break;
					}
					// Fills each store to its remaining capacity before moving on to the next.
					_AddResources(_storages[j], Mathx.Min(total, _storages[j].RemainingCapacity));
				}
				break;
			}
		case MultiResourceStorageMode.InReverseOrder:
			{
				for (int k = _storages.Count - 1; k >= 0; k--)
				{
					if (total <= 0)
					{
						break;
					}
					_AddResources(_storages[k], Mathx.Min(total, _storages[k].RemainingCapacity));
				}
				break;
			}
		// Levels out remaining capacity from the emptiest stores down. For example, remaining 10,
		// 6 and 2 with total 20: first store A gets 4 (from 10 to 6), then A and B get 4 each
		// (from 6 to 2), then all three get 2 each. That gives deltas of 10, 6 and 2, with 2 left
		// unplaced. The n = 0 step passes a count of 0 and does nothing.
		case MultiResourceStorageMode.PrioritizeMostEmptyCapacity:
			using (TempList<IResourceStorage> orderedStorages = GetTempOrderedByMostEmptyCapacity())
			{
				int previousCapacity = int.MaxValue;
				for (int n = 0; n < orderedStorages.Count; n++)
				{
					int remainingCapacity = orderedStorages[n].RemainingCapacity;
					if (remainingCapacity < previousCapacity)
					{
						DistributeEvenly(orderedStorages, n, resourceDeltas, ref total, CapacityMode.RemainingCapacity, previousCapacity - remainingCapacity);
						previousCapacity = remainingCapacity;
					}
				}
				DistributeEvenly(orderedStorages, orderedStorages.Count, resourceDeltas, ref total, CapacityMode.RemainingCapacity);
				break;
			}
		case MultiResourceStorageMode.PrioritizeLeastEmptyCapacity:
			// Sorted by ascending remaining capacity, so the fullest stores are topped up first.
			using (TempList<IResourceStorage> orderedStorages = GetTempOrderedByLeaseEmptyCapacity())
			{
				for (int l = 0; l < orderedStorages.Count && total > 0; l++)
				{
					_AddResources(orderedStorages[l], Mathx.Min(total, orderedStorages[l].RemainingCapacity));
				}
				break;
			}
		case MultiResourceStorageMode.PrioritizeMostResources:
			using (TempList<IResourceStorage> orderedStorages = GetTempOrderedByMostResources())
			{
				for (int i = 0; i < orderedStorages.Count && total > 0; i++)
				{
					_AddResources(orderedStorages[i], Mathx.Min(total, orderedStorages[i].RemainingCapacity));
				}
				break;
			}
		// Raises the emptiest stores to meet the next level. For example, with resources 0, 3 and
		// 5, the first store gets up to 3, then the first two get up to 2 each, and then all
		// stores share the rest evenly. Capacity is still limited by RemainingCapacity.
		case MultiResourceStorageMode.PrioritizeLeastResources:
			using (TempList<IResourceStorage> orderedStorages = GetTempOrderedByLeastResources())
			{
				int previousResources = -1;
				for (int m = 0; m < orderedStorages.Count; m++)
				{
					int resources = orderedStorages[m].Resources;
					if (resources > previousResources)
					{
						DistributeEvenly(orderedStorages, m, resourceDeltas, ref total, CapacityMode.RemainingCapacity, resources - previousResources);
						previousResources = resources;
					}
				}
				DistributeEvenly(orderedStorages, orderedStorages.Count, resourceDeltas, ref total, CapacityMode.RemainingCapacity);
				break;
			}
		case MultiResourceStorageMode.DistributeEvenly:
			// Splits evenly over all children in their current order, skipping stores with no
			// room.
			DistributeEvenly(_storages, _storages.Count, resourceDeltas, ref total, CapacityMode.RemainingCapacity);
			break;
		case MultiResourceStorageMode.DistributeRandomly:
			// The shuffle works on a pooled copy, so _storages keeps its order.
			using (TempList<IResourceStorage> shuffledStorages = TempList<IResourceStorage>.Alloc(_storages))
			{
				Rand.RandomizeOrder(shuffledStorages);
				for (int i = 0; i < shuffledStorages.Count && total > 0; i++)
				{
					_AddResources(shuffledStorages[i], Mathx.Min(total, shuffledStorages[i].RemainingCapacity));
				}
				break;
			}
		case MultiResourceStorageMode.DistributeProportionallyByAvailable:
			// Weights are each store's free room, so emptier stores get more.
			DistributeProportionally(_storages, _storages.Count, resourceDeltas, ref total, CapacityMode.RemainingCapacity, CapacityMode.RemainingCapacity);
			break;
		case MultiResourceStorageMode.DistributeProportionallyByCapacity:
			// Weights are each store's MaxResources, and each share is still capped by free room.
			DistributeProportionally(_storages, _storages.Count, resourceDeltas, ref total, CapacityMode.RemainingCapacity, CapacityMode.TotalCapacity);
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Deltas here are positive amounts to take. They are negated when applied to the children.
	/// </summary>
	private void DoSubtractResources(int total)
	{
		using TempDictionary<IResourceStorage, int> resourceDeltas = TempDictionary<IResourceStorage, int>.Alloc();
		CalculateSubtractResourceDeltas(total, resourceDeltas);
		if (resourceDeltas.Count > 0)
		{
			_suppressResourcesChanged = true;
			// Remaining removal that no child can cover is dropped.
			foreach (KeyValuePair<IResourceStorage, int> delta in (Dictionary<IResourceStorage, int>)resourceDeltas)
			{
				delta.Key.AddResources(-delta.Value);
			}
			_suppressResourcesChanged = false;
			OnResourcesChanged();
			if (Rules.CycleStorageOnRemove)
			{
				CycleStorages();
			}
		}
	}

	/// <summary>
	/// Mirrors the add split, except that a store's limit is what it holds (Resources) rather than
	/// its free room.
	/// </summary>
	private void CalculateSubtractResourceDeltas(int total, TempDictionary<IResourceStorage, int> resourceDeltas)
	{
		void _RemoveResources(IResourceStorage storage, int resources)
		{
			resourceDeltas.TryGetValue(storage, out var delta);
			delta += resources;
			((Dictionary<IResourceStorage, int>)resourceDeltas)[storage] = delta;
			total -= resources;
		}

		MultiResourceStorageMode removeMode = Rules.RemoveMode;
		switch (removeMode)
		{
		case MultiResourceStorageMode.InOrder:
			{
				for (int j = 0; j < _storages.Count; j++)
				{
					if (total <= 0)
					{
						break;
					}
					_RemoveResources(_storages[j], Mathx.Min(total, _storages[j].Resources));
				}
				break;
			}
		case MultiResourceStorageMode.InReverseOrder:
			{
				for (int k = _storages.Count - 1; k >= 0; k--)
				{
					if (total <= 0)
					{
						break;
					}
					// The default remove mode in the rules, so the last children listed are
					// drained first.
					_RemoveResources(_storages[k], Mathx.Min(total, _storages[k].Resources));
				}
				break;
			}
		case MultiResourceStorageMode.PrioritizeMostEmptyCapacity:
			using (TempList<IResourceStorage> orderedStorages = GetTempOrderedByMostEmptyCapacity())
			{
				// Stores with the most free room are drained first.
				for (int i = 0; i < orderedStorages.Count && total > 0; i++)
				{
					_RemoveResources(orderedStorages[i], Mathx.Min(total, orderedStorages[i].Resources));
				}
				break;
			}
		// Drains the fullest stores down to the next level of free room, then shares the rest
		// evenly. Each step is limited by what each store holds.
		case MultiResourceStorageMode.PrioritizeLeastEmptyCapacity:
			using (TempList<IResourceStorage> orderedStorages = GetTempOrderedByLeaseEmptyCapacity())
			{
				int capacity = -1;
				for (int i = 0; i < orderedStorages.Count; i++)
				{
					int remainingCapacity = orderedStorages[i].RemainingCapacity;
					if (remainingCapacity > capacity)
					{
						DistributeEvenly(orderedStorages, i, resourceDeltas, ref total, CapacityMode.Resources, remainingCapacity - capacity);
						capacity = remainingCapacity;
					}
				}
				DistributeEvenly(orderedStorages, orderedStorages.Count, resourceDeltas, ref total, CapacityMode.Resources);
				break;
			}
		// Levels down from the top. For example, holding 9, 4 and 4, the first store gives up to
		// 5, then all stores share the rest evenly.
		case MultiResourceStorageMode.PrioritizeMostResources:
			using (TempList<IResourceStorage> orderedStorages = GetTempOrderedByMostResources())
			{
				int capacity = int.MaxValue;
				for (int i = 0; i < orderedStorages.Count; i++)
				{
					int resources = orderedStorages[i].Resources;
					if (resources < capacity)
					{
						DistributeEvenly(orderedStorages, i, resourceDeltas, ref total, CapacityMode.Resources, capacity - resources);
						capacity = resources;
					}
				}
				DistributeEvenly(orderedStorages, orderedStorages.Count, resourceDeltas, ref total, CapacityMode.Resources);
				break;
			}
		case MultiResourceStorageMode.PrioritizeLeastResources:
			using (TempList<IResourceStorage> orderedStorages = GetTempOrderedByLeastResources())
			{
				for (int l = 0; l < orderedStorages.Count && total > 0; l++)
				{
					_RemoveResources(orderedStorages[l], Mathx.Min(total, orderedStorages[l].Resources));
				}
				break;
			}
		case MultiResourceStorageMode.DistributeEvenly:
			DistributeEvenly(_storages, _storages.Count, resourceDeltas, ref total, CapacityMode.Resources);
			break;
		case MultiResourceStorageMode.DistributeRandomly:
			using (TempList<IResourceStorage> shuffledStorages = TempList<IResourceStorage>.Alloc(_storages))
			{
				Rand.RandomizeOrder(shuffledStorages);
				for (int n = 0; n < shuffledStorages.Count && total > 0; n++)
				{
					_RemoveResources(shuffledStorages[n], Mathx.Min(total, shuffledStorages[n].Resources));
				}
				break;
			}
		case MultiResourceStorageMode.DistributeProportionallyByAvailable:
			DistributeProportionally(_storages, _storages.Count, resourceDeltas, ref total, CapacityMode.Resources, CapacityMode.Resources);
			break;
		case MultiResourceStorageMode.DistributeProportionallyByCapacity:
			DistributeProportionally(_storages, _storages.Count, resourceDeltas, ref total, CapacityMode.Resources, CapacityMode.TotalCapacity);
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Only the first count entries are used. maxPerStorage caps what each store may gain within
	/// this call, and the total delta each store holds, including earlier amounts, is capped by the
	/// chosen capacity. Stores with zero capacity are never used.
	/// </summary>
	private static void DistributeEvenly(IList<IResourceStorage> storages, int count, Dictionary<IResourceStorage, int> deltas, ref int total, CapacityMode capacityMode, int maxPerStorage = int.MaxValue)
	{
		// Returns at once on the first levelling step, where count is 0.
		if (count <= 0)
		{
			return;
		}
		using TempList<IResourceStorage> openStorages = TempList<IResourceStorage>.Alloc();
		using TempDictionary<IResourceStorage, int> startValues = TempDictionary<IResourceStorage, int>.Alloc();
		for (int i = 0; i < count; i++)
		{
			IResourceStorage resourceStorage = storages[i];
			// Stores already at zero for the chosen quantity never enter the open list.
			if (GetCapacity(resourceStorage, capacityMode) > 0)
			{
				openStorages.Add(resourceStorage);
				// The delta from earlier steps is stored so that maxPerStorage measures only what
				// this call adds.
				deltas.TryGetValue(resourceStorage, out var startValue);
				((Dictionary<IResourceStorage, int>)startValues)[resourceStorage] = startValue;
			}
		}
		while (total > 0 && openStorages.Count > 0)
		{
			if (total > openStorages.Count)
			{
				// With more than one unit per open store, each store is offered an equal share of
				// what is left. For example, 10 over 3 stores offers 3 each.
				int share = total / openStorages.Count;
				for (int j = 0; j < openStorages.Count; j++)
				{
					IResourceStorage storage = openStorages[j];
					deltas.TryGetValue(storage, out var delta);
					startValues.TryGetValue(storage, out var start);
					// limit is the room left within this call, because delta already holds
					// earlier deltas.
					int limit = Mathx.Min(maxPerStorage - (delta - start), GetCapacity(storage, capacityMode) - delta);
					int amount = Mathx.Min(share, limit);
					delta += amount;
					total -= amount;
					deltas[storage] = delta;
					// A store that reached its limit leaves the open list. The j-- keeps the next
					// store from being skipped after RemoveAt.
					if (amount >= limit)
					{
						openStorages.RemoveAt(j);
						j--;
					}
				}
				continue;
			}
			// With no more than one unit per open store left, the units go out one at a time in
			// open-list order. For example, 2 units over 3 stores gives 1 each to the first two.
			for (int k = 0; k < storages.Count; k++)
			{
				if (total <= 0)
				{
					break;
				}
				IResourceStorage storage = openStorages[k];
				deltas.TryGetValue(storage, out var current);
				deltas[storage] = current + 1;
				total--;
			}
		}
	}

	private static void DistributeProportionally(IList<IResourceStorage> storages, int count, Dictionary<IResourceStorage, int> deltas, ref int total, CapacityMode capacityMode, CapacityMode proportionMode)
	{
		// Runs in passes while some store took something. Leftovers from rounding or capped stores
		// are offered again in the next pass.
		while (count > 0 && total > 0)
		{
			int totalProportion = 0;
			for (int i = 0; i < count; i++)
			{
				totalProportion += GetCapacity(storages[i], proportionMode);
			}
			int previousTotal = total;
			for (int j = 0; j < count && total > 0 && totalProportion > 0; j++)
			{
				IResourceStorage resourceStorage = storages[j];
				int capacity = GetCapacity(resourceStorage, proportionMode);
				if (capacity > 0)
				{
					deltas.TryGetValue(resourceStorage, out var given);
					int available = GetCapacity(resourceStorage, capacityMode) - given;
					// After each store, its weight is removed from totalProportion so the last
					// weighted store is offered all that remains. For example, weights 1 and 3
					// with total 8: the first gets round(8 × 1/4) = 2, then the second gets
					// round(6 × 3/3) = 6, both capped by free room.
					float fraction = (float)capacity / (float)totalProportion;
					int amount = Mathx.Min((int)Mathx.Round(total * fraction), available);
					deltas.AddCount(resourceStorage, amount);
					total -= amount;
					totalProportion -= capacity;
				}
			}
			// If a full pass places nothing, for example because every store is capped, the loop
			// stops and the remainder stays in total.
			if (total < previousTotal)
			{
				continue;
			}
			break;
		}
	}

	private static int GetCapacity(IResourceStorage storage, CapacityMode mode)
	{
		return mode switch
		{
			CapacityMode.TotalCapacity => storage.MaxResources, 
			CapacityMode.RemainingCapacity => storage.RemainingCapacity, 
			CapacityMode.Resources => storage.Resources, 
			_ => throw new ArgumentOutOfRangeException("mode", mode, null), 
		};
	}

	/// <summary>
	/// Rotates the list, turning A, B, C into B, C, A. In-order modes therefore start from a
	/// different store next time.
	/// </summary>
	private void CycleStorages()
	{
		if (_storages.Count > 0)
		{
			IResourceStorage first = _storages[0];
			_storages.RemoveAt(0);
			_storages.Add(first);
		}
	}

	private TempList<IResourceStorage> GetTempOrderedByMostEmptyCapacity()
	{
		TempList<IResourceStorage> tempList = TempList<IResourceStorage>.Alloc(_storages);
		// Comparison by subtraction, giving descending order of remaining capacity.
		tempList.Sort((IResourceStorage s1, IResourceStorage s2) => s2.RemainingCapacity - s1.RemainingCapacity);
		return tempList;
	}

	private TempList<IResourceStorage> GetTempOrderedByLeaseEmptyCapacity()
	{
		TempList<IResourceStorage> tempList = TempList<IResourceStorage>.Alloc(_storages);
		// Ascending order of remaining capacity, so the fullest stores come first.
		tempList.Sort((IResourceStorage s1, IResourceStorage s2) => s1.RemainingCapacity - s2.RemainingCapacity);
		return tempList;
	}

	private TempList<IResourceStorage> GetTempOrderedByMostResources()
	{
		TempList<IResourceStorage> tempList = TempList<IResourceStorage>.Alloc(_storages);
		tempList.Sort((IResourceStorage s1, IResourceStorage s2) => s2.Resources - s1.Resources);
		return tempList;
	}

	private TempList<IResourceStorage> GetTempOrderedByLeastResources()
	{
		TempList<IResourceStorage> tempList = TempList<IResourceStorage>.Alloc(_storages);
		tempList.Sort((IResourceStorage s1, IResourceStorage s2) => s1.Resources - s2.Resources);
		return tempList;
	}

	/// <summary>
	/// Wires a buff-provided store the same way as a listed child and appends it last. Every cache
	/// is cleared because both the sums and the split have changed.
	/// </summary>
	private void OnViaBuffStorageAdded(IResourceStorage storage)
	{
		storage.ResourcesChanged += OnStorageResourcesChanged;
		storage.MaxResourcesChanged += OnStorageMaxResourcesChanged;
		storage.AddAnticipatedResourceSource(this);
		_storages.Add(storage);
		_cachedResources = null;
		_cachedMaxResources = null;
		_cachedTotalAnticipatedResources = null;
		_cachedAnticipatedResourceDeltas.Clear();
	}

	private void OnViaBuffStorageRemoved(IResourceStorage storage)
	{
		storage.ResourcesChanged -= OnStorageResourcesChanged;
		storage.MaxResourcesChanged -= OnStorageMaxResourcesChanged;
		storage.RemoveAnticipatedResourceSource(this);
		// List.Remove drops only the first matching entry.
		_storages.Remove(storage);
		_cachedResources = null;
		_cachedMaxResources = null;
		_cachedTotalAnticipatedResources = null;
		_cachedAnticipatedResourceDeltas.Clear();
	}

	private void OnStorageResourcesChanged(object sender, EventArgs e)
	{
		// The anticipated split depends on each child's amounts, so it is cleared together with
		// the resource sum.
		_cachedResources = null;
		_cachedTotalAnticipatedResources = null;
		_cachedAnticipatedResourceDeltas.Clear();
		if (!_suppressResourcesChanged)
		{
			OnResourcesChanged();
		}
	}

	private void OnStorageMaxResourcesChanged(object sender, EventArgs e)
	{
		_cachedMaxResources = null;
		_cachedTotalAnticipatedResources = null;
		_cachedAnticipatedResourceDeltas.Clear();
		// Unlike resource changes, this is never suppressed and is raised once for each child
		// event.
		this.MaxResourcesChanged?.Invoke(this, EventArgs.Empty);
	}
}
