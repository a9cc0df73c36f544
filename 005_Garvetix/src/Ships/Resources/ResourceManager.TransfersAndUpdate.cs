using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew.Jobs;
using Halfling;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;
using JetBrains.Annotations;

namespace Garvetix.Ships.Resources
{
	internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
	{
		/// <summary>
		/// Fills a construction sink from, in order: crew carrying the type, own deconstruction
		/// nuggets, storage on usable ships, usable nuggets, then sell-back and pre-purchase offers
		/// by price. Any amount still left at the end is simply not fulfilled.
		/// </summary>
		public void TransferConstructionResourcesTo(ID<ResourceRules> resourceType, int amount, IResourceSink sink)
		{
			// Cancels up to mw units from jobs that take from this source for anything but
			// construction, lowest ManualID first. Cancel returns what it actually released, so
			// the loop stops once mw is covered. Construction-bound jobs are never touched.
			void _CancelNonConstructionTransfers(Nugget source, int mw)
			{
				if (mw <= 0)
				{
					return;
				}
				foreach (ResourceTransferJob item in from rtj in ResourceTransferJob.GetTransferJobsFor(source, MPValueType.Confirmed).OrderBy((ResourceTransferJob rtj) => rtj.ManualID)
					where !rtj.Sink.IsConstructionSink
					select rtj)
				{
					mw -= item.Cancel(mw);
					if (mw <= 0)
					{
						break;
					}
				}
			}
			// A null sink or a negative amount throws, and zero does nothing.
			if (sink == null)
			{
				throw new ArgumentNullException("sink");
			}
			if (amount < 0)
			{
				throw new ArgumentOutOfRangeException("amount");
			}
			if (amount == 0)
			{
				return;
			}
			using TempList<Ship> tempList = TempList<Ship>.Alloc();
			GetUsableConstructionResourceShips(tempList);
			using (TempList<CrewSoul> tempList2 = TempList<CrewSoul>.Alloc())
			{
				GetUsableConstructionResourceCrew(resourceType, tempList2, tempList, true);
				foreach (CrewSoul item in tempList2)
				{
					// Crew already delivering to a construction sink are left alone so one build
					// does not steal another's materials.
					if (item.Job is ResourceTransferJob resourceTransferJob && resourceTransferJob.Sink != null && resourceTransferJob.Sink.IsConstructionSink)
					{
						continue;
					}
					int num2 = item.CarriedResource.QuantityOfType(resourceType);
					// The crew is released from its old job before its load is sent to the sink.
					item.Job?.UnassignCrew(item);
					int num3 = Mathx.Min(num2, amount);
					CarriedResourceTransfer(item, sink, num3, TradeType.None);
					amount -= num3;
					if (amount <= 0)
					{
						return;
					}
				}
			}
			ConstructionManager optionalConstructionManager = Ship.OptionalConstructionManager;
			if (optionalConstructionManager != null)
			{
				for (int i = 0; i < optionalConstructionManager.DeconstructionNuggets.Count; i++)
				{
					Nugget nugget = optionalConstructionManager.DeconstructionNuggets[i];
					if (!(nugget.ResourceType != resourceType) && nugget.Sim == Sim)
					{
						GetAnticipatedConstructionPickups(nugget, out var displayed, out var confirmed);
						// num4 is what remains after displayed pickups. mw is num5 minus (num4 -
						// confirmed). Example: Quantity 10, displayed 3, confirmed 5, amount 6
						// gives num4 7, num5 6, num6 2, and up to 4 units cancelled from
						// non-construction jobs.
						int num4 = nugget.Quantity - displayed;
						if (num4 > 0)
						{
							int num5 = Mathx.Min(num4, amount);
							int num6 = num4 - confirmed;
							int mw = num5 - num6;
							_CancelNonConstructionTransfers(nugget, mw);
							ManualResourceTransfer(nugget, sink, num5, false, TradeType.None, 0, false, true, Ship.Jobs.AllocGlobalJobID());
							amount -= num5;
							if (amount <= 0)
							{
								return;
							}
						}
					}
				}
			}
			using (TempList<(IResourceSource, int)> itemsToTakeFrom2 = TempList<(IResourceSource, int)>.Alloc())
			{
				foreach (Ship item2 in tempList)
				{
					item2.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, itemsToTakeFrom2);
					itemsToTakeFrom2.Sort(CompareSourcesForTaking);
					for (int j = 0; j < itemsToTakeFrom2.Count; j++)
					{
						(IResourceSource, int) tuple = itemsToTakeFrom2[j];
						IResourceSource item3 = tuple.Item1;
						int item4 = tuple.Item2;
						// Sources closed to external pickup are used only if they can reach the
						// sink themselves.
						if (!item3.AllowExternalPickup && !item3.IsSinkReachable(sink))
						{
							continue;
						}
						int num7 = Mathx.Min(amount, item4);
						ManualResourceTransfer(item3, sink, num7, false, TradeType.None, 0, false, true, Ship.Jobs.AllocGlobalJobID());
						amount -= num7;
						if (amount <= 0)
						{
							return;
						}
					}
					// The list is reused for the next ship, so this ship's sources must not carry
					// over.
					itemsToTakeFrom2.Clear();
				}
			}
			using (TempList<Nugget> tempList3 = TempList<Nugget>.Alloc())
			{
				GetUsableConstructionResourceNuggets(resourceType, tempList3);
				foreach (Nugget item5 in tempList3)
				{
					GetAnticipatedConstructionPickups(item5, out var displayed2, out var confirmed2);
					// Same arithmetic as for deconstruction nuggets: free quantity by displayed
					// pickups, and the part past (free - confirmed) is cancelled from
					// non-construction jobs.
					int num8 = item5.Quantity - displayed2;
					if (num8 > 0)
					{
						int mw2 = Mathx.Min(num8, amount);
						int num9 = num8 - confirmed2;
						int mw = mw2 - num9;
						_CancelNonConstructionTransfers(item5, mw);
						ManualResourceTransfer(item5, sink, mw2, false, TradeType.None, 0, false, true, Ship.Jobs.AllocGlobalJobID());
						amount -= mw2;
						if (amount <= 0)
						{
							return;
						}
					}
				}
			}
			using TempList<(object, int, int)> itemsToFulfillWith = TempList<(object, int, int)>.Alloc();
			foreach (ResourceTransferJob item6 in _manualTransferJobs)
			{
				if (item6.ResourceType == resourceType && (item6.TradeType == TradeType.SellBack || item6.TradeType == TradeType.PrePurchasedReturn) && item6.AssignedCrew.Count > 0)
				{
					int value = item6.ResourcesRequested.GetValue(MPValueType.Confirmed);
					if (value > 0)
					{
						itemsToFulfillWith.Add((item6, item6.ResourcesRequested.Confirmed, item6.PricePerResource));
					}
				}
			}
			using TempList<Ship> tempList4 = TempList<Ship>.Alloc();
			GetBuyableConstructionResourceShips(tempList4, resourceType);
			foreach (Ship item7 in tempList4)
			{
				if (item7.Resources._prePurchaseHandler.TryGetPrePurchases(Ship, resourceType, out var purchasesForShip))
				{
					foreach (var (quantity, value2) in purchasesForShip)
					{
						if (quantity > 0)
						{
							itemsToFulfillWith.Add((item7, quantity, value2));
						}
					}
				}
			}
			// Cheapest price first. OrderBy is stable, so at equal price crew jobs come before
			// pre-purchases, as they were added first.
			foreach (var item8 in itemsToFulfillWith.OrderBy(((object Item1, int Item2, int Item3) b) => b.Item3))
			{
				object item9 = item8.Item1;
				int item10 = item8.Item2;
				int item11 = item8.Item3;
				int num10 = item10;
				if (item9 is Ship ship)
				{
					using (TempList<(IResourceSource, int)> itemsToTakeFrom = TempList<(IResourceSource, int)>.Alloc())
					{
						ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, itemsToTakeFrom);
						itemsToTakeFrom.Sort(CompareSourcesForTaking);
						for (int k = 0; k < itemsToTakeFrom.Count; k++)
						{
							var (source2, num11) = itemsToTakeFrom[k];
							// Bounded by the remaining need, the rest of this pre-purchase and
							// what the source holds.
							int mw = Mathx.Min(Mathx.Min(amount, num10), num11);
							ManualResourceTransfer(source2, sink, mw, false, TradeType.PrePurchased, item11, false, true, Ship.Jobs.AllocGlobalJobID());
							ship.Resources._prePurchaseHandler.RemovePrePurchases(Ship, resourceType, mw);
							if ((amount -= mw) <= 0)
							{
								return;
							}
							if ((num10 -= mw) <= 0)
							{
								break;
							}
						}
						continue;
					}
				}
				if (!(item9 is ResourceTransferJob resourceTransferJob2))
				{
					// Only Ship and ResourceTransferJob entries are ever added.
					throw new ArgumentOutOfRangeException();
				}
				CrewSoul crewSoul = resourceTransferJob2.AssignedCrew[0];
				int num12 = crewSoul.CarriedResource.QuantityOfType(resourceType);
				// A crew's load is moved whole or not at all. If it exceeds the remaining need the
				// offer is skipped, not split.
				if (num12 > amount)
				{
					continue;
				}
				resourceTransferJob2.UnassignCrew(crewSoul);
				resourceTransferJob2.Cancel(int.MaxValue);
				CarriedResourceTransfer(crewSoul, sink, num12, TradeType.PrePurchased, item11);
				// For a sell-back, the sink ship's pre-purchases from this ship are reduced by the
				// moved units, and their value is paid back to this ship's player.
				if (resourceTransferJob2.TradeType == TradeType.SellBack)
				{
					Ship ship2 = resourceTransferJob2.Sink.Ship;
					if (ship2 != null)
					{
						CostedQuantityTotal costedQuantityTotal = ship2.Resources._prePurchaseHandler.RemovePrePurchases(Ship, resourceType, num12);
						Game.GetPlayerState(Ship.Metadata.PlayerIndex).AddMoney(costedQuantityTotal.TotalValue);
					}
				}
				if ((amount -= num12) > 0)
				{
					continue;
				}
				break;
			}
		}

		public void RemoveBoughtConstructionResources(ID<ResourceRules> resourceType, int amount)
		{
			if (amount < 0)
			{
				throw new ArgumentOutOfRangeException("amount");
			}
			if (amount != 0)
			{
				using TempList<Ship> tempList = TempList<Ship>.Alloc();
				using TempList<(IResourceSource, int)> itemsToTakeFrom = TempList<(IResourceSource, int)>.Alloc();
				GetBuyableConstructionResourceShips(tempList, resourceType);
				foreach (Ship item in tempList)
				{
					item.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, itemsToTakeFrom);
					itemsToTakeFrom.Sort(CompareSourcesForTaking);
					int num = 0;
					while (num < itemsToTakeFrom.Count && amount > 0)
					{
						(IResourceSource, int) tuple = itemsToTakeFrom[num];
						IResourceSource item2 = tuple.Item1;
						int item3 = tuple.Item2;
						// SubtractResources returns what was actually taken, and only that is
						// deducted from amount.
						amount -= item2.SubtractResources(Mathx.Min(amount, item3));
						num++;
					}
					itemsToTakeFrom.Clear();
				}
				// Units already subtracted from earlier sources stay subtracted when this throws.
				if (amount > 0)
				{
					throw new InvalidOperationException("Tried to buy more resources than were available.");
				}
			}
		}

		/// <summary>
		/// On return, amount holds what no sink could take. Sinks are filled in
		/// ComparesSinksForReceiving order.
		/// </summary>
		public void ReturnConstructionResources(ID<ResourceRules> resourceType, ref int amount)
		{
			if (amount < 0)
			{
				throw new ArgumentOutOfRangeException("amount");
			}
			if (amount != 0)
			{
				using TempList<(IResourceSink, int)> itemsToReceive = TempList<(IResourceSink, int)>.Alloc();
				GetAllAvailableResourceSinks(resourceType, MPValueType.Confirmed, itemsToReceive);
				itemsToReceive.Sort(((IResourceSink Sink, int AmountAvailableForReceiving) s1, (IResourceSink Sink, int AmountAvailableForReceiving) s2) => ComparesSinksForReceiving(s1, s2));
				for (int i = 0; i < itemsToReceive.Count && amount > 0; i++)
				{
					(IResourceSink, int) tuple = itemsToReceive[i];
					IResourceSink item = tuple.Item1;
					int item2 = tuple.Item2;
					amount -= item.ReceiveResources(resourceType, Mathx.Min(amount, item2));
				}
			}
		}

		/// <summary>
		/// Settles every NPC trade with a confirmed request at once. Returns true if any trade was
		/// settled.
		/// </summary>
		public bool InstantlyFinishInProgressTrades()
		{
			bool result = false;
			foreach (ResourceTransferJob item in GetTransferJobs())
			{
				if (item.TradeType == TradeType.NpcTrade && item.ResourcesRequested.Confirmed > 0)
				{
					item.Sink.ReceiveResources(item.ResourceType, item.ResourcesRequested.Confirmed);
					// The sink gets the full confirmed amount, but the source only loses what is
					// not already in hand. Example: requested 10, in hand 3 means the sink gets 10
					// and the source loses 7.
					item.Source?.SubtractResources(Mathx.Max(item.ResourcesRequested.Confirmed - item.ResourcesInHand, 0));
					// The request is cut to what is in hand before cancelling, so Cancel does not
					// release the delivered part again.
					item.ResourcesRequested = new MPValue<int>(item.ResourcesInHand);
					// Iterates a copy because UnassignCrew changes AssignedCrew.
					foreach (CrewSoul item2 in new List<CrewSoul>(item.AssignedCrew))
					{
						item.UnassignCrew(item2);
						if (item2.CarriedResource.QuantityOfType(item.ResourceType) > 0)
						{
							// The load was already counted in the delivery above, so it is dropped
							// rather than carried on.
							item2.CarriedResource = CarriedResource.None;
						}
					}
					item.Cancel(int.MaxValue);
					result = true;
				}
			}
			return result;
		}

		void ResourceTransferJob.IResourceManagerMembers.UpdateAnticipatedDelivery(IResourceSink sink, ID<ResourceRules> resourceType, int delta, bool isManual, [CanBeNull] Ship sinkShip)
		{
			if (delta == 0)
			{
				return;
			}
			// Manual jobs get their anticipated delivery from UpdateRequestedDelivery, so only
			// non-manual ones count it here.
			if (!isManual)
			{
				SinkInfo sinkInfo = GetSinkInfo(sink);
				// Interlocked because these counters can be updated from several threads at once.
				// Displayed and Confirmed move by the same delta.
				int num = Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Displayed, delta);
				num = Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Confirmed, delta);
				if (sinkShip != null && sink.IncludeInShipDeltas)
				{
					lock (sinkShip.Resources._anticipatedResourceDeliveries)
					{
						// A missing key yields a zero value, so the first delta starts the count
						// from nothing.
						sinkShip.Resources._anticipatedResourceDeliveries.TryGetValue(resourceType, out var value);
						sinkShip.Resources._anticipatedResourceDeliveries[resourceType] = new MPValue<int>(value.Displayed + delta, value.Confirmed + delta);
					}
				}
				sink.UpdateAnticipatedDelivery(resourceType, new MPValue<int>(delta));
			}
		}

		void ResourceTransferJob.IResourceManagerMembers.UpdateRequestedDelivery(IResourceSink sink, ID<ResourceRules> resourceType, MPValue<int> delta, bool isManual, [CanBeNull] Ship sinkShip)
		{
			if (delta.Displayed == 0 && delta.Confirmed == 0)
			{
				return;
			}
			SinkInfo sinkInfo = GetSinkInfo(sink);
			int num = Interlocked.Add(ref sinkInfo.RequestedDelivery.Displayed, delta.Displayed);
			num = Interlocked.Add(ref sinkInfo.RequestedDelivery.Confirmed, delta.Confirmed);
			if (isManual)
			{
				num = Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Displayed, delta.Displayed);
				num = Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Confirmed, delta.Confirmed);
				if (sinkShip != null && sink.IncludeInShipDeltas)
				{
					lock (sinkShip.Resources._anticipatedResourceDeliveries)
					{
						sinkShip.Resources._anticipatedResourceDeliveries.TryGetValue(resourceType, out var value);
						sinkShip.Resources._anticipatedResourceDeliveries[resourceType] = new MPValue<int>(value.Displayed + delta.Displayed, value.Confirmed + delta.Confirmed);
					}
				}
				sink.UpdateAnticipatedDelivery(resourceType, delta);
			}
		}

		void ResourceTransferJob.IResourceManagerMembers.UpdateAnticipatedPickUp(IResourceSource source, ID<ResourceRules> resourceType, int delta, bool isManual, [CanBeNull] Ship sourceShip)
		{
			if (delta == 0)
			{
				return;
			}
			if (!isManual)
			{
				SourceInfo sourceInfo = GetSourceInfo(source);
				// Creates the per-ship count only once, even if several threads arrive together.
				LazyInitializer.EnsureInitialized(ref sourceInfo.AnticipatedPickUp, () => new PerShipCount());
				MPValue<int> mPValue2;
				lock (sourceInfo.AnticipatedPickUp)
				{
					mPValue2 = sourceInfo.AnticipatedPickUp.AddCount(Ship, new MPValue<int>(delta, delta));
				}
				if (sourceShip != null && source.IncludeInShipDeltas)
				{
					lock (sourceShip.Resources._anticipatedResourcePickups)
					{
						sourceShip.Resources._anticipatedResourcePickups.TryGetValue(resourceType, out var value);
						sourceShip.Resources._anticipatedResourcePickups[resourceType] = new MPValue<int>(value.Displayed + delta, value.Confirmed + delta);
					}
				}
			}
		}

		void ResourceTransferJob.IResourceManagerMembers.UpdateRequestedPickUp(IResourceSource source, ID<ResourceRules> resourceType, MPValue<int> delta, bool isManual, [CanBeNull] Ship sourceShip)
		{
			if (delta.Displayed == 0 && delta.Confirmed == 0)
			{
				return;
			}
			SourceInfo sourceInfo = GetSourceInfo(source);
			LazyInitializer.EnsureInitialized(ref sourceInfo.RequestedPickUp, () => new PerShipCount());
			lock (sourceInfo.RequestedPickUp)
			{
				sourceInfo.RequestedPickUp.AddCount(Ship, delta);
			}
			if (isManual)
			{
				LazyInitializer.EnsureInitialized(ref sourceInfo.AnticipatedPickUp, () => new PerShipCount());
				lock (sourceInfo.AnticipatedPickUp)
				{
					sourceInfo.AnticipatedPickUp.AddCount(Ship, delta);
				}
				if (sourceShip != null && source.IncludeInShipDeltas)
				{
					lock (sourceShip.Resources._anticipatedResourcePickups)
					{
						sourceShip.Resources._anticipatedResourcePickups.TryGetValue(resourceType, out var value);
						sourceShip.Resources._anticipatedResourcePickups[resourceType] = new MPValue<int>(value.Displayed + delta.Displayed, value.Confirmed + delta.Confirmed);
					}
				}
			}
		}

		void ResourceTransferJob.IResourceManagerMembers.AddOrUpdateWaitingCrew(IResourceSource source, CrewSoul c, int priority)
		{
			SourceInfo sourceInfo = GetSourceInfo(source);
			SourceInfo sourceInfo2 = sourceInfo;
			if (sourceInfo2.WaitingCrewPriorities == null)
			{
				sourceInfo2.WaitingCrewPriorities = new Dictionary<CrewSoul, int>();
			}
			sourceInfo.WaitingCrewPriorities[c] = priority;
		}

		void ResourceTransferJob.IResourceManagerMembers.RemoveWaitingCrew(IResourceSource source, CrewSoul c)
		{
			SourceInfo sourceInfo = GetSourceInfo(source);
			bool result = sourceInfo.WaitingCrewPriorities.Remove(c);
		}

		/// <summary>
		/// Starts from the source's stock and reserves, for each waiting crew of strictly higher
		/// priority, the room it still has (maxPickUp minus what it carries). Example: stock 10,
		/// maxPickUp 4, two such crew carrying 1 and 0 leaves 10 - 3 - 4 = 3, so true. Equal
		/// priority reserves nothing.
		/// </summary>
		bool ResourceTransferJob.IResourceManagerMembers.CanGiveResourcesToWaitingCrew(IResourceSource source, int priority, int maxPickUp)
		{
			SourceInfo sourceInfo = GetSourceInfo(source);
			int num = sourceInfo.Source.Resources;
			if (sourceInfo.WaitingCrewPriorities != null)
			{
				foreach (var (soul, num2) in sourceInfo.WaitingCrewPriorities)
				{
					if (num2 > priority)
					{
						num -= maxPickUp - soul.CarriedResource.QuantityOfType(source.ResourceType);
					}
				}
			}
			return num > 0;
		}

		private void OnPrePurchasesChanged(object sender, PrePurchaseEventArgs e)
		{
			// Pre-purchased stock counts as anticipated pickups from this ship.
			UpdateAnticipatedPickupQuantities(e.ResourceType, e.QuantityDelta);
		}

		private void UpdateAnticipatedPickupQuantities(ID<ResourceRules> resourceType, int quantityDelta)
		{
			lock (_anticipatedResourcePickups)
			{
				_anticipatedResourcePickups.TryGetValue(resourceType, out var value);
				_anticipatedResourcePickups[resourceType] = new MPValue<int>(value.Displayed + quantityDelta, value.Confirmed + quantityDelta);
			}
		}

		protected override void OnComponentDeactivated()
		{
			if (Game == null)
			{
				// Without a Game there are no players to refund, so nothing is done.
				return;
			}
			bool isOwnShipJumping = Game.ShipsInJumpLimbo.Contains(Ship);
			// Outside a node jump, or when this ship itself jumps, buyers are always refunded.
			// Otherwise only buyers that are also in jump limbo are refunded.
			bool _ShouldRefund(Ship buyer)
			{
				if (!Game.IsDoingNodeJump || isOwnShipJumping)
				{
					return true;
				}
				return Game.ShipsInJumpLimbo.Contains(buyer);
			}
			TempList<ResourceTransferJob> tempList = null;
			// Jobs of other ships are collected first so that cancelling does not happen while the
			// job set is being enumerated.
			foreach (ResourceTransferJob item in ResourceTransferJob.GetTransferJobsFor(Ship, MPValueType.Confirmed))
			{
				if (item.Ship != Ship)
				{
					if (tempList == null)
					{
						tempList = TempList<ResourceTransferJob>.Alloc();
					}
					tempList.Add(item);
				}
			}
			if (tempList != null)
			{
				foreach (ResourceTransferJob item2 in tempList)
				{
					CostedQuantityTotal costedQuantityTotal = item2.Cancel(int.MaxValue, returnPrePurchased: false);
					if (item2.Ship != null && _ShouldRefund(item2.Ship))
					{
						PlayerState playerState = Game.GetPlayerState(item2.Ship.Metadata.PlayerIndex);
						playerState.AddMoney(costedQuantityTotal.TotalValue);
					}
				}
				tempList.Dispose();
			}
			foreach (var (ship, costedResourceMap) in _prePurchaseHandler.GetPrePurchases())
			{
				if (_ShouldRefund(ship))
				{
					PlayerState playerState2 = Game.GetPlayerState(ship.Metadata.PlayerIndex);
					playerState2.AddMoney(costedResourceMap.GetTotalValue());
				}
			}
			// Cleared whether or not each entry was refunded, so unrefunded pre-purchases are
			// dropped here.
			_prePurchaseHandler.ClearPrePurchases();
		}

		private static SourceInfo GetSourceInfo(IResourceSource source)
		{
			// One info per source, created on first request and reused afterwards.
			return s_infosBySource.GetValue(source, (IResourceSource s) => new SourceInfo(s));
		}

		private static SinkInfo GetSinkInfo(IResourceSink sink)
		{
			return s_infosBySink.GetValue(sink, (IResourceSink s) => new SinkInfo(s));
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			// Searching and sink updates run before expiry, and expired pre-purchases are refunded
			// last in each tick.
			SearchForSources(fixedUpdater);
			UpdateSinkJobs(fixedUpdater.Interval);
			ExpireManualTransferJobs(fixedUpdater.Interval);
			ExpireSalvageJobs(fixedUpdater.Interval);
			RefundExpiredPrePurchasedResources();
		}
	}
}
