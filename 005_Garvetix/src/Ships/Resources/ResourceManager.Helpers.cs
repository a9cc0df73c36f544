/*
 * Supports a ship's resource manager with per-source and per-sink records, static lookups from
 * sources, sinks and path sets to those records, and periodic upkeep. The upkeep covers expiring
 * salvage jobs and refunding pre-purchases to buyers that left range. The search helpers gather
 * ships, nuggets and crew inside this ship's bounding circle inflated by the lose-home-ship
 * warning distance, and can order them by distance to this ship. The tile and path-set removal
 * methods undo earlier registrations and throw if a registration is missing. Splitting a ship,
 * like other changes here, does not toggle fixed updating directly; it goes through
 * SetNeedsRefreshFixedUpdatingEnabled, which queues at most one deterministic refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts.Crew;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Ships.Resources {
	internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers {
		
		/// <summary>
		/// Bookkeeping record for one resource source, found through s_infosBySource; only Source
		/// is set at construction, so the other fields start null or default until filled in.
		/// </summary>
		private class SourceInfo {
			public readonly IResourceSource Source;
			public ResourceManager Owner;
			public PerShipCount AnticipatedPickUp;
			public PerShipCount RequestedPickUp;
			public Dictionary<Garvetix.Crew.CrewSoul, int> WaitingCrewPriorities;
			public Action<ContiguousPathSet, IntRect> OnAddedToSet;
			public Action<ContiguousPathSet, IntRect> OnRemovedFromSet;
			public (IntVector2 Door, int Dist)? NearestDoorAndDist;
			public SourceInfo(IResourceSource source) {
				Source = source;
			}
		}
		
		private partial class SinkInfo {
			/// <summary>
			/// _autoJobs and _autoJobsBySource are always added to together in
			/// CreateOrIncreaseAutoJob, so each source has at most one automatic job per sink.
			/// </summary>
			private readonly List<ResourceTransferJob> _autoJobs = new List<ResourceTransferJob>();
			private readonly Dictionary<IResourceSource, ResourceTransferJob> _autoJobsBySource = new Dictionary<IResourceSource, ResourceTransferJob>();
			private readonly Dictionary<(IResourceSource Source, TradeType Trade, int Requested), ResourceTransferJob> _manualJobsBySource = new Dictionary<(IResourceSource Source, TradeType Trade, int Requested), ResourceTransferJob>();
			public readonly List<ValueTuple<SourceInfo, float, float>> Sources = new List<ValueTuple<SourceInfo, float, float>>();
			public readonly IResourceSink Sink;
			public ResourceManager Owner;
			public ID<ResourceRules> SourceType;
			public MPValue<int> AnticipatedDelivery;
			public MPValue<int> RequestedDelivery;
			public bool HighPriority;
			public bool WasSatisfied;
			public IEnumerable<ResourceTransferJob> AutoJobs {
				get
				{
					return _autoJobs;
				}
			}
			public SinkInfo(IResourceSink sink) {
				Sink = sink;
			}
			/// <summary>
			/// Registers every automatic job of this sink with the ship's job list; OnRemoved is
			/// the matching removal over the same list.
			/// </summary>
			public void OnAdded(Ship ship) {
				for (int i = 0; i < _autoJobs.Count; i++)
					ship.Jobs.AddJob(_autoJobs[i]);
			}
			public void OnRemoved(Ship ship) {
				for (int i = 0; i < _autoJobs.Count; i++)
					ship.Jobs.RemoveJob(_autoJobs[i], false);
			}
			/// <summary>
			/// Applies no job changes itself; it queues (job, mode, amount, distance) entries for
			/// the caller to apply. jobUpdates is allocated only when first needed, so a caller can
			/// pass null and must dispose it if it comes back non-null.
			/// </summary>
			public void CreateOrIncreaseAutoJob(IResourceSource source, int amount, float dist, ref TempList<ValueTuple<ResourceTransferJob, JobUpdateMode, int, float>> jobUpdates) {
				if (jobUpdates is null)
					jobUpdates = TempList<ValueTuple<ResourceTransferJob, JobUpdateMode, int, float>>.Alloc();

				if (_autoJobsBySource.TryGetValue(source, out ResourceTransferJob job))
				{
					// The new request keeps only what is still expected to arrive, then adds the
					// new amount. For example, requested 10, anticipated delivery 4 and amount 3
					// give 7, which differs from 10, so an Update is queued; an unchanged total
					// queues nothing.
					int requested = Mathx.Min(job.ResourcesRequested.Confirmed, job.AnticipatedDelivery) + amount;
					if (requested != job.ResourcesRequested.Confirmed)
						jobUpdates.Add((job, JobUpdateMode.Update, requested, dist));
				}
				else
				{
					// A new job is recorded in both lookups right away, but it only reaches the
					// ship's job list through the queued Add entry, whose amount and distance are
					// unused placeholders.
					job = Sink.CreateJob(source, new MPValue<int>(amount), dist);
					_autoJobs.Add(job);
					_autoJobsBySource.Add(source, job);
					jobUpdates.Add((job, JobUpdateMode.Add, 0, 0f));
				}
			}
		}
		/// <summary>
		/// These static weak tables are shared by every manager, and an entry lives only while its
		/// source, sink or path set key is still reachable. The path-set table is split first by
		/// resource type.
		/// </summary>
		private static readonly ConditionalWeakTable<IResourceSource, SourceInfo> s_infosBySource = new ConditionalWeakTable<IResourceSource, SourceInfo>();
		private static readonly ConditionalWeakTable<IResourceSink, SinkInfo> s_infosBySink = new ConditionalWeakTable<IResourceSink, SinkInfo>();
		private static readonly ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<ContiguousPathSet, TempList<SourceInfo>>> s_pathSetSources = new ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<ContiguousPathSet, TempList<SourceInfo>>>();
		/// <summary>
		/// Non-enabled jobs only get the cheap finished check. Enabled jobs get the expensive check
		/// on a rotating window, so the cost is spread over frames.
		/// </summary>
		private void ExpireSalvageJobs(Time dt)
		{
			void RemoveSalvageJobLater(SalvageJob job)
			{
				// Finished jobs are removed later through the sim's deterministic queue keyed by
				// this ship's ID, not during this pass.
				Sim.EnqueueDeterministic(this.Ship.UniqueID, () => RemoveSalvageJob(job));
			}

			if (_salvageJobs.Count == 0)
			{
				// With no jobs, leftover fractional budget is dropped so it cannot build up for
				// later.
				_accumulatedSalvageJobExpensiveChecks = 0f;
				return;
			}

			TempList<SalvageJob> enabledJobs = null;
			TempList<SalvageJob> disabledJobs = null;
			foreach (SalvageJob job in _salvageJobs)
			{
				if (job.Enabled.Confirmed)
				{
					if (enabledJobs is null)
						enabledJobs = TempList<SalvageJob>.Alloc();
					enabledJobs.Add(job);
				}
				else
				{
					if (disabledJobs is null)
						disabledJobs = TempList<SalvageJob>.Alloc();
					disabledJobs.Add(job);
				}
			}

			if (enabledJobs is not null)
			{
				// The budget grows by enabled count times dt times the interval rule; the whole
				// part is spent and the fraction carried. For example, 4 jobs, dt 0.05 and
				// interval 2 add 0.4 per call, so the third call reaches 1.2, runs one check and
				// keeps 0.2.
				_accumulatedSalvageJobExpensiveChecks += enabledJobs.Count * (float)dt * GameApp.Rules.Crew.SalvageJobExpensiveCheckInterval;
				int expensiveChecks = (int)_accumulatedSalvageJobExpensiveChecks;
				_accumulatedSalvageJobExpensiveChecks -= expensiveChecks;
				int endIndex = _nextSalvageJobExpensiveCheckIndex + expensiveChecks;
				for (int i = 0; i < enabledJobs.Count; i++)
				{
					// Only enabled-list indexes in [next, next + checks) get the expensive check.
					// Indexes are positions in this frame's list, so they shift if jobs are
					// removed.
					bool expensiveCheck = i >= _nextSalvageJobExpensiveCheckIndex && i < endIndex;
					SalvageJob job = enabledJobs[i];
					if (job.GetFinished(expensiveCheck))
						RemoveSalvageJobLater(job);
				}
				// The window does not wrap partway. With 5 jobs, next 4 and 3 checks, only index 4
				// is checked this frame, and the next window starts at 0.
				_nextSalvageJobExpensiveCheckIndex = endIndex < enabledJobs.Count ? endIndex : 0;
			}
			else
			{
				_accumulatedSalvageJobExpensiveChecks = 0f;
			}

			if (disabledJobs is not null)
			{
				foreach (SalvageJob job in disabledJobs)
				{
					if (job.GetFinished(false))
						RemoveSalvageJobLater(job);
				}
			}

			enabledJobs?.Dispose();
			disabledJobs?.Dispose();
		}
		/// <summary>
		/// A buyer expires when it no longer exists in this sim or its bounding circle is at least
		/// the warning distance away. Expired buyers are gathered first so Buyers is not changed
		/// while it is being enumerated.
		/// </summary>
		private void RefundExpiredPrePurchasedResources()
		{
			if (!_prePurchaseHandler.HasPendingPrePurchasedResources)
				return;

			using (TempList<Ship> expiredBuyers = TempList<Ship>.Alloc())
			{
				float maxDistance = GameApp.Rules.Crew.LoseHomeShipWarningDistance;
				foreach (Ship buyer in _prePurchaseHandler.Buyers)
				{
					if (buyer.ExistsInSim(Sim))
					{
						Circle buyerCircle = buyer.DetWorldBoundingCircle;
						Circle shipCircle = this.Ship.DetWorldBoundingCircle;
						// Written as a negated >=, so a NaN distance keeps the buyer rather than
						// expiring it.
						if (!(buyerCircle.DistanceTo(ref shipCircle) >= maxDistance))
							continue;
					}
					expiredBuyers.Add(buyer);
				}

				foreach (Ship buyer in expiredBuyers)
				{
					// The whole pre-purchased total for that buyer is taken out of the handler and
					// its value credited back to the buyer's player.
					CostedQuantityTotal refund = _prePurchaseHandler.RemovePrePurchases(buyer);
					this.Game.GetPlayerState(buyer.Metadata.PlayerIndex, true).AddMoney(refund.TotalValue);
				}
			}
		}
		/// <summary>
		/// Manual transfer jobs whose sink now belongs to newShip are moved across. They are
		/// gathered first because _manualTransferJobs is changed in the second loop.
		/// </summary>
		private void OnShipSplitting(Ship oldShip, Ship newShip)
		{
			using (TempList<ResourceTransferJob> movedJobs = TempList<ResourceTransferJob>.Alloc())
			{
				foreach (ResourceTransferJob job in _manualTransferJobs)
				{
					if (job.Sink.Ship == newShip)
						movedJobs.Add(job);
				}

				foreach (ResourceTransferJob job in movedJobs)
				{
					// Each job leaves the old ship's job list and both manual-job indexes, enters
					// the new ship's, and raises ManualJobAdded on the new manager. ManualID must
					// have a value for every manual job.
					oldShip.Jobs.RemoveJob(job, false);
					_manualTransferJobs.Remove(job);
					_manualTransferJobsByID.Remove(job.ManualID.Value);
					newShip.Jobs.AddJob(job);
					newShip.Resources._manualTransferJobs.Add(job);
					newShip.Resources._manualTransferJobsByID.Add(job.ManualID.Value, job);
					newShip.Resources.ManualJobAdded?.Invoke(job);
				}

				// Both managers refresh because each one's manual-job count changed.
				SetNeedsRefreshFixedUpdatingEnabled();
				newShip.Resources.SetNeedsRefreshFixedUpdatingEnabled();
			}
		}
		/// <summary>
		/// Collects same-player ships in range and sorts them nearest center first. A ship with no
		/// parts is added itself if the search did not return it.
		/// </summary>
		private void GetUsableConstructionResourceShips(List<Ship> ships)
		{
			Circle searchCircle = this.Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
			Sim.Ships.DetFindIntersectingWith<Circle>(searchCircle, ships, false, this.Ship.IsJunk, new Predicate<Ship>(IsSamePlayerShip));
			if (this.Ship.Parts.Count == 0 && !ships.Contains(this.Ship))
				ships.Add(this.Ship);
			ships.Sort(CompareShipsByDistance);
		}
		private void GetUsableConstructionResourceNuggets(ID<ResourceRules> resourceType, List<Nugget> nuggets, bool nearestFirst = false)
		{
			Circle searchCircle = this.Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
			// When the game mode forbids player nuggets for construction, only non-player nuggets
			// are kept.
			if (Sim.Mode.DontUsePlayerNuggetsForConstruction(this.Ship))
				Sim.Nuggets.DetFindIntersectingWith<Circle>(resourceType, searchCircle, nuggets, new Predicate<Nugget>(IsNonPlayerNugget));
			else
				Sim.Nuggets.DetFindIntersectingWith<Circle>(resourceType, searchCircle, nuggets, null);

			if (nearestFirst)
			{
				Vector2 shipCenter = this.Ship.DetWorldCenter;
				// The ship center is read once and captured, so every comparison in the sort uses
				// the same point.
				nuggets.Sort((n1, n2) => CompareNuggetsByDistance(n1, n2, shipCenter));
			}
		}
		/// <summary>
		/// Gathers crew carrying at least one unit of resourceType whose home ship belongs to this
		/// ship's player. Floating crew in range and crew aboard each usable ship both count; crew
		/// without a home ship are skipped.
		/// </summary>
		private void GetUsableConstructionResourceCrew(ID<ResourceRules> resourceType, List<CrewSoul> crew, List<Ship> usableShips, bool nearestFirst)
		{
			Circle searchCircle = this.Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
			using (TempList<SpaceCrew> spaceCrew = TempList<SpaceCrew>.Alloc())
			{
				Sim.Crew.DetFindSpaceCrewIntersectingWith<Circle>(searchCircle, spaceCrew, null);
				foreach (SpaceCrew floating in spaceCrew)
				{
					CrewSoul soul = floating.Soul;
					if (soul.CarriedResource.QuantityOfType(resourceType) > 0 && (soul.HomeShip?.IsSamePlayerAs(this.Ship) ?? false))
						crew.Add(soul);
				}
			}

			foreach (Ship ship in usableShips)
			{
				for (int i = 0; i < ship.Crew.OnShip.Count; i++)
				{
					CrewSoul soul = ship.Crew.OnShip[i].Soul;
					if (soul.CarriedResource.QuantityOfType(resourceType) > 0 && (soul.HomeShip?.IsSamePlayerAs(this.Ship) ?? false))
						crew.Add(soul);
				}
			}

			if (nearestFirst)
				crew.Sort(CompareCrewByDistance);
		}
		/// <summary>
		/// Like the overload above, but it accepts any carried resource whose type is one of this
		/// ship's construction resources.
		/// </summary>
		private void GetUsableConstructionResourceCrew(List<CrewSoul> crew, List<Ship> usableShips, bool nearestFirst)
		{
			Circle searchCircle = this.Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
			using (TempList<SpaceCrew> spaceCrew = TempList<SpaceCrew>.Alloc())
			{
				Sim.Crew.DetFindSpaceCrewIntersectingWith<Circle>(searchCircle, spaceCrew, null);
				foreach (SpaceCrew floating in spaceCrew)
				{
					CrewSoul soul = floating.Soul;
					if ((soul.HomeShip?.IsSamePlayerAs(this.Ship) ?? false) && soul.CarriedResource.Quantity > 0 && this.Ship.Rules.ConstructionResources.Contains(soul.CarriedResource.Type))
						crew.Add(soul);
				}
			}

			foreach (Ship ship in usableShips)
			{
				for (int i = 0; i < ship.Crew.OnShip.Count; i++)
				{
					CrewSoul soul = ship.Crew.OnShip[i].Soul;
					if (soul.CarriedResource.Quantity > 0 && this.Ship.Rules.ConstructionResources.Contains(soul.CarriedResource.Type) && (soul.HomeShip?.IsSamePlayerAs(this.Ship) ?? false))
						crew.Add(soul);
				}
			}

			if (nearestFirst)
				crew.Sort(CompareConstructionCrewByDistance);
		}
		/// <summary>
		/// Finds other players' ships in range that the game mode allows this ship to trade
		/// resources with.
		/// </summary>
		private void GetBuyableConstructionResourceShips(List<Ship> ships)
		{
			Circle searchCircle = this.Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
			Sim.Ships.DetFindIntersectingWith<Circle>(searchCircle, ships, false, false, new Predicate<Ship>(s => !s.IsSamePlayerAs(this.Ship) && Sim.Mode.AllowResourceTrade(this.Ship, s)));
		}
		private void GetBuyableConstructionResourceShips(List<Ship> ships, ID<ResourceRules> resourceType)
		{
			GetBuyableConstructionResourceShips(ships);
			ships.Sort((s1, s2) => CompareBuyableShips(s1, s2, resourceType));
		}
		/// <summary>
		/// Visits every tile with Top and Left inclusive and Bottom and Right exclusive. A tile
		/// whose list becomes empty is removed and its pooled list disposed. Tiles handled before a
		/// missing one stay changed when the exception is thrown.
		/// </summary>
		private void RemoveSourceFromTiles(ID<ResourceRules> resourceType, IntRect rect, SourceInfo info)
		{
			if (!_tileSources.TryGetValue(resourceType, out Dictionary<IntVector2, TempList<SourceInfo>> tiles))
				throw new InvalidOperationException("Source was not associated with its tiles.");

			for (int y = rect.Top; y < rect.Bottom; y++)
			{
				for (int x = rect.Left; x < rect.Right; x++)
				{
					IntVector2 tile = new IntVector2(x, y);
					if (!tiles.TryGetValue(tile, out TempList<SourceInfo> sources))
						throw new InvalidOperationException("Source was not associated with one of its tiles.");
					sources.Remove(info);
					if (sources.Count == 0)
					{
						tiles.Remove(tile);
						sources.Dispose();
					}
				}
			}
		}
		/// <summary>
		/// Same unwinding as RemoveSourceFromTiles, but over the static per-type path-set table. An
		/// emptied set entry is removed and its list disposed.
		/// </summary>
		private void RemoveSourceFromPathSets(ID<ResourceRules> resourceType, IEnumerable<ContiguousPathSet> sets, SourceInfo info)
		{
			if (!s_pathSetSources.TryGetValue(resourceType, out ConditionalWeakTable<ContiguousPathSet, TempList<SourceInfo>> setSources))
				throw new InvalidOperationException("Source was not associated with its set.");

			foreach (ContiguousPathSet set in sets)
			{
				if (!setSources.TryGetValue(set, out TempList<SourceInfo> sources))
					throw new InvalidOperationException("Source was not associated with its set.");
				sources.Remove(info);
				if (sources.Count == 0)
				{
					setSources.Remove(set);
					sources.Dispose();
				}
			}
		}
		private void SetNeedsRefreshFixedUpdatingEnabled()
		{
			// Without a sim there is no queue, so the refresh runs immediately.
			if (Sim is null)
			{
				RefreshFixedUpdatingEnabled();
				return;
			}
			// The flag stops more than one refresh from being queued; RefreshFixedUpdatingEnabled
			// clears it.
			if (!_needsRefreshFixedUpdatingEnabled)
			{
				_needsRefreshFixedUpdatingEnabled = true;
				Sim.EnqueueDeterministic(this.Ship.UniqueID, new Action(RefreshFixedUpdatingEnabled));
			}
		}
		/// <summary>
		/// Sums pending pick-ups from the confirmed transfer jobs on this source, split by whether
		/// the sink is a construction sink. Manual jobs count requested minus in hand, for example
		/// 8 minus 3 gives 5; automatic jobs use their anticipated pick-up.
		/// </summary>
		private static void GetAnticipatedConstructionPickups(IResourceSource source, out int totalConstruction, out int totalNonConstruction)
		{
			totalConstruction = 0;
			totalNonConstruction = 0;
			foreach (ResourceTransferJob job in ResourceTransferJob.GetTransferJobsFor(source, MPValueType.Confirmed))
			{
				int pickUp = job.IsManual ? job.ResourcesRequested.Confirmed - job.ResourcesInHand : job.AnticipatedPickUp;
				if (job.Sink.IsConstructionSink)
					totalConstruction += pickUp;
				else
					totalNonConstruction += pickUp;
			}
		}
		/// <summary>
		/// Orders by ascending SortPriority, then by ascending quantity.
		/// </summary>
		private static int CompareSourcesForTaking((IResourceSource, int) s1, (IResourceSource, int) s2)
		{
			int result = s1.Item1.SortPriority.CompareTo(s2.Item1.SortPriority);
			if (result != 0)
				return result;
			return s1.Item2.CompareTo(s2.Item2);
		}
		/// <summary>
		/// Without a <paramref name="quantity"/>, sinks of equal priority are ordered by room,
		/// least first.
		/// </summary>
		private static int ComparesSinksForReceiving((IResourceSink, int) s1, (IResourceSink, int) s2, int quantity = 0, bool externalDelivery = false)
		{
			// The operands are swapped, so higher priority sorts first.
			int priority1 = s1.Item1.GetSortPriority(externalDelivery, MPValueType.Confirmed);
			int priority2 = s2.Item1.GetSortPriority(externalDelivery, MPValueType.Confirmed);
			int result = priority2.CompareTo(priority1);
			if (result != 0)
				return result;
			// Next, the sink that can take more of quantity sorts first. With quantity 5, rooms 3
			// and 10 give 3 against 5, so the 10-room sink comes first. Rooms 8 and 10 both give
			// 5, so the last test puts the 8-room sink first.
			int receivable1 = Mathx.Min(s1.Item2, quantity);
			result = Mathx.Min(s2.Item2, quantity).CompareTo(receivable1);
			if (result != 0)
				return result;
			return s1.Item2.CompareTo(s2.Item2);
		}
		private void CollectManualSource(IResourceSource source, ID<ResourceRules> resourceType, Ship perspectiveShip, MPValueType valueType, Ship sinkShip, ICollection<(IResourceSource source, int quantity, float distance)> sources)
		{
			// Sources of another type, invalid manual sources, and internal sources with no
			// airlock contiguous to their part are skipped.
			if (source.ResourceType != resourceType || !source.IsValidManualResourceSource)
				return;
			if (!source.AllowExternalPickup && !Airlock.HasContiguousWith(source.Part))
				return;

			// Pick-ups already anticipated are read from perspectiveShip's manager, or this ship's
			// if null, and subtracted; only a positive remainder is offered.
			int anticipated = (perspectiveShip ?? this.Ship).Resources.GetAnticipatedPickUp(source, valueType);
			int available = source.Resources - anticipated;
			if (available > 0)
			{
				// Distance runs from the source's world position to the sink ship's center.
				Vector2 sourceLocation = this.Ship.DetTransformPointToWorld(source.Center);
				Vector2 sinkCenter = sinkShip.DetWorldCenter;
				float dist = sourceLocation.DistanceTo(ref sinkCenter);
				sources.Add((source, available, dist));
			}
		}
		private void CollectManualSink(IResourceSink sink, ID<ResourceRules> resourceType, Ship perspectiveShip, MPValueType valueType, Ship sourceShip, ICollection<(IResourceSink sink, int remainingCapacity, float distance)> sinks)
		{
			// A sink reporting the default ID accepts any type. A null result, or any other type,
			// excludes the sink.
			ID<ResourceRules>? receivableType = sink.GetManualReceivableResourceType(valueType);
			if (receivableType != resourceType && receivableType != default(ID<ResourceRules>))
				return;
			if (!sink.AllowExternalDelivery && !Airlock.HasContiguousWith(sink.Part))
				return;

			// Room is remaining capacity minus deliveries already anticipated; only positive room
			// is offered, with its distance to the source ship's center.
			int anticipated = (perspectiveShip ?? this.Ship).Resources.GetAnticipatedDelivery(sink, valueType);
			int capacity = sink.GetRemainingCapacity(resourceType, false) - anticipated;
			if (capacity > 0)
			{
				Vector2 sinkLocation = this.Ship.DetTransformPointToWorld(sink.Center);
				Vector2 sourceCenter = sourceShip.DetWorldCenter;
				float dist = sinkLocation.DistanceTo(ref sourceCenter);
				sinks.Add((sink, capacity, dist));
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsValidSourceForSink(SourceInfo source, SinkInfo sink)
		{
			// Both checks use confirmed values, and the sink's priority test takes false as its
			// second argument.
			return source.Source.IsValidResourceSource && sink.Sink.CheckPriority(source.Source, false, MPValueType.Confirmed);
		}
		private bool IsSamePlayerShip(Ship s)
		{
			return s.IsSamePlayerAs(this.Ship);
		}
		/// <summary>
		/// Squared distances give the same order as true distances without a square root.
		/// </summary>
		private int CompareShipsByDistance(Ship s1, Ship s2)
		{
			Vector2 center1 = s1.DetWorldCenter;
			Vector2 shipCenter = this.Ship.DetWorldCenter;
			float dist1 = center1.DistanceSquaredTo(ref shipCenter);
			Vector2 center2 = s2.DetWorldCenter;
			shipCenter = this.Ship.DetWorldCenter;
			float dist2 = center2.DistanceSquaredTo(ref shipCenter);
			return dist1.CompareTo(dist2);
		}
		private int CompareCrewByDistance(CrewSoul c1, CrewSoul c2)
		{
			Vector2 location1 = c1.Form.DetWorldLocation;
			Vector2 shipCenter = this.Ship.DetWorldCenter;
			float dist1 = location1.DistanceSquaredTo(ref shipCenter);
			Vector2 location2 = c2.Form.DetWorldLocation;
			shipCenter = this.Ship.DetWorldCenter;
			float dist2 = location2.DistanceSquaredTo(ref shipCenter);
			return dist1.CompareTo(dist2);
		}
		/// <summary>
		/// Same ordering as CompareCrewByDistance, used for the construction crew search.
		/// </summary>
		private int CompareConstructionCrewByDistance(CrewSoul c1, CrewSoul c2)
		{
			Vector2 location1 = c1.Form.DetWorldLocation;
			Vector2 shipCenter = this.Ship.DetWorldCenter;
			float dist1 = location1.DistanceSquaredTo(ref shipCenter);
			Vector2 location2 = c2.Form.DetWorldLocation;
			shipCenter = this.Ship.DetWorldCenter;
			float dist2 = location2.DistanceSquaredTo(ref shipCenter);
			return dist1.CompareTo(dist2);
		}
		private void RefreshFixedUpdatingEnabled()
		{
			// Fixed updating stays on while the ship has assigned crew, salvage jobs or manual
			// transfer jobs.
			FixedUpdatingEnabled = this.Ship.Crew.Assigned.Count > 0 || _salvageJobs.Count > 0 || _manualTransferJobs.Count > 0;
			_needsRefreshFixedUpdatingEnabled = false;
		}
	}
}
