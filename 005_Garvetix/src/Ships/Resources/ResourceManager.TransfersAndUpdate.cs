/*
 * Moves construction materials from whatever can supply them into a requesting sink, then keeps
 * the shared pickup and delivery tallies that transfer jobs report into. A construction request
 * draws from several supply tiers in a fixed order: crew already carrying the material,
 * deconstruction nuggets, ship sources, loose nuggets, and finally priced offers from trades and
 * pre-purchases. Each tier subtracts what it supplies from the outstanding amount and returns as
 * soon as nothing is left. The bookkeeping methods update per-source and per-sink info objects,
 * which are static and so shared across managers, with interlocked adds or locks. They also update
 * the ship-wide anticipated totals on the ship at the other end. On deactivation, jobs and
 * pre-purchases that involve this ship are refunded, and each fixed tick runs the search, sink,
 * expiry and refund passes in sequence.
 */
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
		/// Throws on a null sink or a negative amount and does nothing for zero. The tiers run in
		/// the order below, and the method stops at the first point where amount reaches zero or
		/// less.
		/// </summary>
		public void TransferConstructionResourcesTo(ID<ResourceRules> resourceType, int amount, IResourceSink sink)
		{
			// Frees up to mw units at a nugget by cancelling its confirmed transfer jobs whose
			// sink is not a construction sink, lowest ManualID first.
			void _CancelNonConstructionTransfers(Nugget source, int mw)
			{
				if (mw <= 0)
				{
					return;
				}
				foreach (ResourceTransferJob job in from rtj in ResourceTransferJob.GetTransferJobsFor(source, MPValueType.Confirmed).OrderBy((ResourceTransferJob rtj) => rtj.ManualID)
					where !rtj.Sink.IsConstructionSink
					select rtj)
				{
					// Cancel is given the remaining quota, and whatever it returns is taken off
					// that quota.
					mw -= job.Cancel(mw);
					if (mw <= 0)
					{
						break;
					}
				}
			}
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
			using TempList<Ship> usableShips = TempList<Ship>.Alloc();
			GetUsableConstructionResourceShips(usableShips);
			using (TempList<CrewSoul> usableCrew = TempList<CrewSoul>.Alloc())
			{
				GetUsableConstructionResourceCrew(resourceType, usableCrew, usableShips, true);
				foreach (CrewSoul crew in usableCrew)
				{
					// Crew already hauling to a construction sink are left alone, so one
					// construction request does not steal cargo from another.
					if (crew.Job is ResourceTransferJob crewJob && crewJob.Sink != null && crewJob.Sink.IsConstructionSink)
					{
						continue;
					}
					int carried = crew.CarriedResource.QuantityOfType(resourceType);
					// The crew member leaves any current job before the carried cargo is
					// redirected to the new sink.
					crew.Job?.UnassignCrew(crew);
					int toMove = Mathx.Min(carried, amount);
					CarriedResourceTransfer(crew, sink, toMove, TradeType.None);
					amount -= toMove;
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
					// Only deconstruction nuggets of the requested type that belong to this
					// manager's Sim are considered.
					if (!(nugget.ResourceType != resourceType) && nugget.Sim == Sim)
					{
						GetAnticipatedConstructionPickups(nugget, out var constructionPickups, out var nonConstructionPickups);
						// freeForConstruction is what remains after construction pickups. toCancel is
						// toTake minus (freeForConstruction - nonConstructionPickups). Example: Quantity
						// 10, construction pickups 3, other pickups 5, amount 6 gives freeForConstruction
						// 7, toTake 6, unclaimed 2, and up to 4 units cancelled from
						// non-construction jobs.
						int freeForConstruction = nugget.Quantity - constructionPickups;
						if (freeForConstruction > 0)
						{
							int toTake = Mathx.Min(freeForConstruction, amount);
							int unclaimed = freeForConstruction - nonConstructionPickups;
							// When the unclaimed part alone covers toTake, toCancel is zero or
							// negative and the helper returns without cancelling anything.
							int toCancel = toTake - unclaimed;
							_CancelNonConstructionTransfers(nugget, toCancel);
							ManualResourceTransfer(nugget, sink, toTake, false, TradeType.None, 0, false, true, Ship.Jobs.AllocGlobalJobID());
							amount -= toTake;
							if (amount <= 0)
							{
								return;
							}
						}
					}
				}
			}
			using (TempList<(IResourceSource, int)> itemsToTakeFrom = TempList<(IResourceSource, int)>.Alloc())
			{
				foreach (Ship ship in usableShips)
				{
					ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, itemsToTakeFrom);
					itemsToTakeFrom.Sort(CompareSourcesForTaking);
					for (int j = 0; j < itemsToTakeFrom.Count; j++)
					{
						var (source, available) = itemsToTakeFrom[j];
						// A source that refuses external pickup is still used if the sink can be
						// reached from it.
						if (!source.AllowExternalPickup && !source.IsSinkReachable(sink))
						{
							continue;
						}
						int toTake = Mathx.Min(amount, available);
						ManualResourceTransfer(source, sink, toTake, false, TradeType.None, 0, false, true, Ship.Jobs.AllocGlobalJobID());
						amount -= toTake;
						if (amount <= 0)
						{
							return;
						}
					}
					// Emptied so that the next ship's sources are gathered into an empty list.
					itemsToTakeFrom.Clear();
				}
			}
			using (TempList<Nugget> usableNuggets = TempList<Nugget>.Alloc())
			{
				GetUsableConstructionResourceNuggets(resourceType, usableNuggets);
				foreach (Nugget nugget in usableNuggets)
				{
					GetAnticipatedConstructionPickups(nugget, out var constructionPickups, out var nonConstructionPickups);
					// Same arithmetic as for deconstruction nuggets: free quantity by construction
					// pickups, and the part past (free - other pickups) is cancelled from
					// non-construction jobs.
					int freeForConstruction = nugget.Quantity - constructionPickups;
					if (freeForConstruction > 0)
					{
						int toTake = Mathx.Min(freeForConstruction, amount);
						int unclaimed = freeForConstruction - nonConstructionPickups;
						int toCancel = toTake - unclaimed;
						_CancelNonConstructionTransfers(nugget, toCancel);
						ManualResourceTransfer(nugget, sink, toTake, false, TradeType.None, 0, false, true, Ship.Jobs.AllocGlobalJobID());
						amount -= toTake;
						if (amount <= 0)
						{
							return;
						}
					}
				}
			}
			using TempList<(object, int, int)> itemsToFulfillWith = TempList<(object, int, int)>.Alloc();
			// Manual sell-back or pre-purchased-return jobs that have crew and a positive
			// confirmed request become offers of (job, requested quantity, unit price).
			foreach (ResourceTransferJob job in _manualTransferJobs)
			{
				if (job.ResourceType == resourceType && (job.TradeType == TradeType.SellBack || job.TradeType == TradeType.PrePurchasedReturn) && job.AssignedCrew.Count > 0)
				{
					int requested = job.ResourcesRequested.GetValue(MPValueType.Confirmed);
					if (requested > 0)
					{
						itemsToFulfillWith.Add((job, job.ResourcesRequested.Confirmed, job.PricePerResource));
					}
				}
			}
			using TempList<Ship> buyableShips = TempList<Ship>.Alloc();
			GetBuyableConstructionResourceShips(buyableShips, resourceType);
			foreach (Ship buyableShip in buyableShips)
			{
				// Pre-purchases that this ship holds on a buyable ship become offers of (ship,
				// quantity, price).
				if (buyableShip.Resources._prePurchaseHandler.TryGetPrePurchases(Ship, resourceType, out var purchasesForShip))
				{
					foreach (var (quantity, price) in purchasesForShip)
					{
						if (quantity > 0)
						{
							itemsToFulfillWith.Add((buyableShip, quantity, price));
						}
					}
				}
			}
			// Offers are tried cheapest first. OrderBy is stable, so equal prices keep insertion
			// order, and job offers come before ship offers.
			foreach (var offer in itemsToFulfillWith.OrderBy(((object Item1, int Item2, int Item3) b) => b.Item3))
			{
				object supplier = offer.Item1;
				int offerLeft = offer.Item2;
				int price = offer.Item3;
				if (supplier is Ship ship)
				{
					using (TempList<(IResourceSource, int)> itemsToTakeFrom = TempList<(IResourceSource, int)>.Alloc())
					{
						ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, itemsToTakeFrom);
						itemsToTakeFrom.Sort(CompareSourcesForTaking);
						for (int k = 0; k < itemsToTakeFrom.Count; k++)
						{
							var (source, available) = itemsToTakeFrom[k];
							// The amount taken is capped by the remaining request, the remaining
							// offer and the source's availability. For example, request 6, offer 4
							// and source 10 gives 4.
							int toTake = Mathx.Min(Mathx.Min(amount, offerLeft), available);
							ManualResourceTransfer(source, sink, toTake, false, TradeType.PrePurchased, price, false, true, Ship.Jobs.AllocGlobalJobID());
							// The pre-purchase record drops by the same quantity that was just
							// moved at that price.
							ship.Resources._prePurchaseHandler.RemovePrePurchases(Ship, resourceType, toTake);
							if ((amount -= toTake) <= 0)
							{
								return;
							}
							if ((offerLeft -= toTake) <= 0)
							{
								break;
							}
						}
						// A ship offer ends here, whether it was used up or its sources ran out,
						// and the loop moves to the next offer.
						continue;
					}
				}
				if (!(supplier is ResourceTransferJob tradeJob))
				{
					// Offers are only ever ships or transfer jobs, so any other supplier type is
					// rejected.
					throw new ArgumentOutOfRangeException();
				}
				// The filter above kept only jobs with at least one assigned crew member, so index
				// 0 exists.
				CrewSoul crewSoul = tradeJob.AssignedCrew[0];
				int carried = crewSoul.CarriedResource.QuantityOfType(resourceType);
				// A carried load is never split. For example, a crew member carrying 5 while 3 are
				// still needed is skipped entirely.
				if (carried > amount)
				{
					continue;
				}
				tradeJob.UnassignCrew(crewSoul);
				// The trade job is cancelled completely, and its crew's whole load goes to the
				// sink at the offer's price.
				tradeJob.Cancel(int.MaxValue);
				CarriedResourceTransfer(crewSoul, sink, carried, TradeType.PrePurchased, price);
				// For a sell-back, the matching pre-purchases are removed from the ship the job
				// was delivering to, and their total value is credited to this ship's player.
				if (tradeJob.TradeType == TradeType.SellBack)
				{
					Ship sinkShip = tradeJob.Sink.Ship;
					if (sinkShip != null)
					{
						CostedQuantityTotal costedQuantityTotal = sinkShip.Resources._prePurchaseHandler.RemovePrePurchases(Ship, resourceType, carried);
						Game.GetPlayerState(Ship.Metadata.PlayerIndex).AddMoney(costedQuantityTotal.TotalValue);
					}
				}
				if ((amount -= carried) > 0)
				{
					continue;
				}
				break;
			}
		}

		/// <summary>
		/// Subtracts resources directly from the sources on buyable ships, using the same source
		/// ordering as transfers, until amount is used up. Throws if the ships together fall short.
		/// Subtractions already made before the throw are not undone.
		/// </summary>
		public void RemoveBoughtConstructionResources(ID<ResourceRules> resourceType, int amount)
		{
			if (amount < 0)
			{
				throw new ArgumentOutOfRangeException("amount");
			}
			if (amount != 0)
			{
				using TempList<Ship> buyableShips = TempList<Ship>.Alloc();
				using TempList<(IResourceSource, int)> itemsToTakeFrom = TempList<(IResourceSource, int)>.Alloc();
				GetBuyableConstructionResourceShips(buyableShips, resourceType);
				foreach (Ship ship in buyableShips)
				{
					ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, itemsToTakeFrom);
					itemsToTakeFrom.Sort(CompareSourcesForTaking);
					int i = 0;
					while (i < itemsToTakeFrom.Count && amount > 0)
					{
						var (source, available) = itemsToTakeFrom[i];
						// The loop subtracts what SubtractResources reports, which may be less
						// than was asked.
						amount -= source.SubtractResources(Mathx.Min(amount, available));
						i++;
					}
					itemsToTakeFrom.Clear();
				}
				if (amount > 0)
				{
					throw new InvalidOperationException("Tried to buy more resources than were available.");
				}
			}
		}

		/// <summary>
		/// Pushes resources into this manager's sinks in the order ComparesSinksForReceiving gives.
		/// On return, amount holds what no sink accepted. For example, 10 offered to sinks that
		/// accept 4 and 3 leaves amount at 3.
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
					var (sink, available) = itemsToReceive[i];
					amount -= sink.ReceiveResources(resourceType, Mathx.Min(amount, available));
				}
			}
		}

		/// <summary>
		/// Completes every NPC trade that has a positive confirmed request, without waiting for
		/// crew. Returns true if at least one trade was completed.
		/// </summary>
		public bool InstantlyFinishInProgressTrades()
		{
			bool result = false;
			foreach (ResourceTransferJob job in GetTransferJobs())
			{
				if (job.TradeType == TradeType.NpcTrade && job.ResourcesRequested.Confirmed > 0)
				{
					// The sink receives the full request. The source loses only the part not
					// already in crew hands. For example, requested 8 with 3 in hand means the
					// sink gets 8 and the source loses 5.
					job.Sink.ReceiveResources(job.ResourceType, job.ResourcesRequested.Confirmed);
					job.Source?.SubtractResources(Mathx.Max(job.ResourcesRequested.Confirmed - job.ResourcesInHand, 0));
					job.ResourcesRequested = new MPValue<int>(job.ResourcesInHand);
					// A copy of the crew list is enumerated, because UnassignCrew is called while
					// the loop runs.
					foreach (CrewSoul crew in new List<CrewSoul>(job.AssignedCrew))
					{
						job.UnassignCrew(crew);
						if (crew.CarriedResource.QuantityOfType(job.ResourceType) > 0)
						{
							// Carried cargo of the trade's type is discarded, since the sink has
							// already been credited with it.
							crew.CarriedResource = CarriedResource.None;
						}
					}
					job.Cancel(int.MaxValue);
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Only non-manual jobs are counted here. Manual jobs reach the anticipated totals through
		/// UpdateRequestedDelivery instead. The same delta goes to both Displayed and Confirmed.
		/// </summary>
		void ResourceTransferJob.IResourceManagerMembers.UpdateAnticipatedDelivery(IResourceSink sink, ID<ResourceRules> resourceType, int delta, bool isManual, [CanBeNull] Ship sinkShip)
		{
			if (delta == 0)
			{
				return;
			}
			if (!isManual)
			{
				SinkInfo sinkInfo = GetSinkInfo(sink);
				// Interlocked adds keep the shared per-sink counters consistent when several
				// callers update them concurrently.
				Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Displayed, delta);
				Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Confirmed, delta);
				if (sinkShip != null && sink.IncludeInShipDeltas)
				{
					lock (sinkShip.Resources._anticipatedResourceDeliveries)
					{
						// A missing ship-wide entry starts from the default value and then has the
						// delta added.
						sinkShip.Resources._anticipatedResourceDeliveries.TryGetValue(resourceType, out var value);
						sinkShip.Resources._anticipatedResourceDeliveries[resourceType] = new MPValue<int>(value.Displayed + delta, value.Confirmed + delta);
					}
				}
				sink.UpdateAnticipatedDelivery(resourceType, new MPValue<int>(delta));
			}
		}

		/// <summary>
		/// Requested totals always change. For manual jobs, the same two-part delta is also added
		/// to the anticipated totals, which keeps manual requests and anticipated deliveries in
		/// step.
		/// </summary>
		void ResourceTransferJob.IResourceManagerMembers.UpdateRequestedDelivery(IResourceSink sink, ID<ResourceRules> resourceType, MPValue<int> delta, bool isManual, [CanBeNull] Ship sinkShip)
		{
			if (delta.Displayed == 0 && delta.Confirmed == 0)
			{
				return;
			}
			SinkInfo sinkInfo = GetSinkInfo(sink);
			Interlocked.Add(ref sinkInfo.RequestedDelivery.Displayed, delta.Displayed);
			Interlocked.Add(ref sinkInfo.RequestedDelivery.Confirmed, delta.Confirmed);
			if (isManual)
			{
				Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Displayed, delta.Displayed);
				Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Confirmed, delta.Confirmed);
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

		/// <summary>
		/// Pickup counts are kept per requesting ship, keyed by this manager's Ship. They are
		/// created lazily on first use and locked during each update, and only non-manual jobs are
		/// counted here.
		/// </summary>
		void ResourceTransferJob.IResourceManagerMembers.UpdateAnticipatedPickUp(IResourceSource source, ID<ResourceRules> resourceType, int delta, bool isManual, [CanBeNull] Ship sourceShip)
		{
			if (delta == 0)
			{
				return;
			}
			if (!isManual)
			{
				SourceInfo sourceInfo = GetSourceInfo(source);
				LazyInitializer.EnsureInitialized(ref sourceInfo.AnticipatedPickUp, () => new PerShipCount());
				lock (sourceInfo.AnticipatedPickUp)
				{
					sourceInfo.AnticipatedPickUp.AddCount(Ship, new MPValue<int>(delta, delta));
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

		/// <summary>
		/// Mirrors UpdateRequestedDelivery for sources: the request is always recorded, and for
		/// manual jobs it is also added to the anticipated pickup.
		/// </summary>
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
			if (sourceInfo.WaitingCrewPriorities == null)
			{
				sourceInfo.WaitingCrewPriorities = new Dictionary<CrewSoul, int>();
			}
			// Overwrites any earlier priority, so each crew member has one entry per source.
			sourceInfo.WaitingCrewPriorities[c] = priority;
		}

		void ResourceTransferJob.IResourceManagerMembers.RemoveWaitingCrew(IResourceSource source, CrewSoul c)
		{
			SourceInfo sourceInfo = GetSourceInfo(source);
			// Expects an earlier AddOrUpdateWaitingCrew on the same source to have created the
			// dictionary.
			sourceInfo.WaitingCrewPriorities.Remove(c);
		}

		/// <summary>
		/// Holds back, for each waiting crew member of strictly higher priority, the room that
		/// member still has up to maxPickUp, and reports whether anything remains. For example, a
		/// source of 10 with maxPickUp 4 and two higher-priority waiters carrying 0 and 1 leaves 10
		/// - 4 - 3 = 3, so the result is true.
		/// </summary>
		bool ResourceTransferJob.IResourceManagerMembers.CanGiveResourcesToWaitingCrew(IResourceSource source, int priority, int maxPickUp)
		{
			SourceInfo sourceInfo = GetSourceInfo(source);
			int available = sourceInfo.Source.Resources;
			if (sourceInfo.WaitingCrewPriorities != null)
			{
				foreach (var (soul, waitingPriority) in sourceInfo.WaitingCrewPriorities)
				{
					if (waitingPriority > priority)
					{
						available -= maxPickUp - soul.CarriedResource.QuantityOfType(source.ResourceType);
					}
				}
			}
			return available > 0;
		}

		private void OnPrePurchasesChanged(object sender, PrePurchaseEventArgs e)
		{
			// The ship-wide anticipated pickup moves by the pre-purchase change, so pre-purchased
			// stock counts as already claimed.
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
				return;
			}
			// Computed once and captured by _ShouldRefund. Outside a node jump, or when this ship
			// itself is jumping, every buyer is refunded. Otherwise only buyers that are also in
			// jump limbo are refunded.
			bool isOwnShipJumping = Game.ShipsInJumpLimbo.Contains(Ship);
			bool _ShouldRefund(Ship buyer)
			{
				if (!Game.IsDoingNodeJump || isOwnShipJumping)
				{
					return true;
				}
				return Game.ShipsInJumpLimbo.Contains(buyer);
			}
			TempList<ResourceTransferJob> otherShipJobs = null;
			// Jobs of other ships that involve this ship are gathered first and cancelled in a
			// second pass, so no cancel runs during this enumeration. The list is allocated only
			// if such a job exists.
			foreach (ResourceTransferJob job in ResourceTransferJob.GetTransferJobsFor(Ship, MPValueType.Confirmed))
			{
				if (job.Ship != Ship)
				{
					if (otherShipJobs == null)
					{
						otherShipJobs = TempList<ResourceTransferJob>.Alloc();
					}
					otherShipJobs.Add(job);
				}
			}
			if (otherShipJobs != null)
			{
				foreach (ResourceTransferJob job in otherShipJobs)
				{
					// Pre-purchased stock is not returned here. Its value is credited in money to
					// the job's ship instead, when the refund rule allows it.
					CostedQuantityTotal costedQuantityTotal = job.Cancel(int.MaxValue, returnPrePurchased: false);
					if (job.Ship != null && _ShouldRefund(job.Ship))
					{
						PlayerState playerState = Game.GetPlayerState(job.Ship.Metadata.PlayerIndex);
						playerState.AddMoney(costedQuantityTotal.TotalValue);
					}
				}
				otherShipJobs.Dispose();
			}
			// Every outstanding pre-purchase by another ship is refunded at its total value under
			// the same rule, and then all pre-purchases are cleared, whether or not they were
			// refunded.
			foreach (var (ship, costedResourceMap) in _prePurchaseHandler.GetPrePurchases())
			{
				if (_ShouldRefund(ship))
				{
					PlayerState playerState = Game.GetPlayerState(ship.Metadata.PlayerIndex);
					playerState.AddMoney(costedResourceMap.GetTotalValue());
				}
			}
			_prePurchaseHandler.ClearPrePurchases();
		}

		/// <summary>
		/// Returns the shared info for a source, creating it on the first lookup.
		/// </summary>
		private static SourceInfo GetSourceInfo(IResourceSource source)
		{
			return s_infosBySource.GetValue(source, (IResourceSource s) => new SourceInfo(s));
		}

		private static SinkInfo GetSinkInfo(IResourceSink sink)
		{
			return s_infosBySink.GetValue(sink, (IResourceSink s) => new SinkInfo(s));
		}

		/// <summary>
		/// Runs once per fixed tick in this order: search for sources, advance sink jobs, expire
		/// manual and salvage jobs, then refund expired pre-purchases.
		/// </summary>
		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			SearchForSources(fixedUpdater);
			UpdateSinkJobs(fixedUpdater.Interval);
			ExpireManualTransferJobs(fixedUpdater.Interval);
			ExpireSalvageJobs(fixedUpdater.Interval);
			RefundExpiredPrePurchasedResources();
		}
	}
}
