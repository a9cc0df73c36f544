/*
 * Picks where a ship's resources should go and come from, totals what the ship can use or buy for
 * construction, and spends it. The best-sink and best-source methods fill pooled temporary lists
 * and keep the candidate that ComparesSinksForReceiving or CompareSourcesForTaking ranks first.
 * The totals draw on the same pools in the same order: the construction manager's anticipated
 * delta, loose nuggets near the ship, stored resources on usable ships, and then either crew loads
 * or pre-purchases, depending on includeAnticipated. A pre-purchase is recorded in the selling
 * ship's _prePurchaseHandler with the buying ship as key, so the buy, refund and spend paths read
 * other ships' handlers with Ship as the key. SpendConstructionResources draws from nuggets, then
 * ship storages, then crew loads, then pre-purchased stock, and throws if the amount is still not
 * covered.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Construction;
using Halfling.Geometry;
using Halfling.Pooling;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Resources;

/// <summary>
/// Manages the resources of a ship.
/// </summary>
internal partial class ResourceManager : PermanentShipComponent, Ships.Crew.Jobs.ResourceTransferJob.IResourceManagerMembers
{
    /// <summary>
    /// Picks, among the construction sinks for the source's resource type, the reachable sink with
    /// room left once deliveries already under way are counted. Returns null with bestCapacity 0
    /// when no sink qualifies.
    /// </summary>
    public IResourceSink GetBestConstructionSink(IResourceSource source, int quantity, MPValueType valueType,
        out  int  bestCapacity)
    {
        // The check comes first because source.ResourceType is read at once to gather the sinks.
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        using TempList<IResourceSink> constructionSinks = TempList<IResourceSink>.Alloc();
        // The pooled list is returned when the using scope ends, so no sink reference may be kept
        // past the method except the returned one.
        Ship.ConstructionManager.GetAllConstructionSinks(source.ResourceType, constructionSinks);
        IResourceSink bestSink      = null;
        bestCapacity = 0;
        foreach (IResourceSink sink in constructionSinks)
        {
            int anticipatedDelivery = Ship.Resources.GetAnticipatedDelivery(sink, valueType);
            // Example: a sink with 10 free and 4 anticipated gives 6. A sink with 4 free and 4
            // anticipated gives 0 and is skipped below.
            int capacity            = sink.GetRemainingCapacity(source.ResourceType) - anticipatedDelivery;
            if (capacity <= 0 || !source.IsSinkReachable(sink))
            {
                continue;
            }

            // True when the source sits on another ship; the comparer is told so it can rank sinks
            // differently for outside deliveries.
            bool external = source.Ship != Ship;
            // A negative comparison means the candidate ranks ahead. On a tie the earlier sink
            // stays, so list order breaks ties.
            if (bestSink == null ||
                ComparesSinksForReceiving((sink, capacity), (bestSink, bestCapacity), quantity, external) < 0)
            {
                bestSink     = sink;
                bestCapacity = capacity;
            }
        }

        return bestSink;
    }

    /// <summary>
    /// Same selection as above, but over the sinks and capacities that GetAllAvailableResourceSinks
    /// reports, with the filtering flags passed through. When the list is empty the default tuple
    /// gives a null sink and capacity 0.
    /// </summary>
    public IResourceSink GetBestReceivingSink(ID<ResourceRules> resourceType, int quantity, MPValueType valueType, out int bestCapacity, 
                                              bool includeAnticipatedDeliveries, bool externalDelivery,  
                                              bool excludeDeconstructionQueued = false, bool ignoreAllowManualReceiveToggles = true)
    {
        using TempList<(IResourceSink Sink, int Capacity)> availableSinks = TempList<(IResourceSink, int)>.Alloc();
        GetAllAvailableResourceSinks(resourceType, valueType, availableSinks, includeAnticipatedDeliveries, 
                                     excludeDeconstructionQueued, ignoreAllowManualReceiveToggles);
        (IResourceSink? Sink, int Capacity) best = default;
        foreach ((IResourceSink sink, int capacity) in availableSinks)
        {
            if (best.Sink == null || 
                ComparesSinksForReceiving((sink, capacity), best, quantity, externalDelivery) < 0)
            {
                best = (sink, capacity);
            }
        }

        bestCapacity = best.Capacity;
        return best.Sink;
    }

    /// <summary>
    /// Mirror of the sink selection for sources: keeps the source CompareSourcesForTaking ranks
    /// first. When nothing is found it returns null with bestResources 0.
    /// </summary>
    public IResourceSource GetBestSendingSource(ID<ResourceRules> resourceType, MPValueType valueType, out int bestResources)
    {
        using TempList<(IResourceSource Source, int Amount)> availableSources = TempList<(IResourceSource, int)>.Alloc();
        GetAllAvailableResourceSources(resourceType, valueType, availableSources);
        (IResourceSource? Source, int Amount) best = default;
        foreach ((IResourceSource source, int amount) in availableSources)
        {
            if (best.Source == null ||
                CompareSourcesForTaking((source, amount), best) < 0)
            {
                best = (source, amount);
            }
        }

        bestResources = best.Amount;
        return best.Source;
    }

    /// <summary>
    /// Partial pickups only need one free unit. A full pickup needs the nugget's quantity less what
    /// crew are already coming to collect, but never less than 1.
    /// </summary>
    public bool HasCapacityFor(Nugget nugget, MPValueType valueType, bool allowPartial, bool applyResourceLimit = true)
    {
        if (nugget == null)
            throw new ArgumentNullException(nameof(nugget));

        // Example: quantity 8 with 5 anticipated needs 3. With 10 anticipated the difference is
        // -2, which is clamped to 1.
        int requiredCapacity = allowPartial ? 1 : Math.Max(nugget.Quantity - GetAnticipatedPickUp(nugget, valueType), 1);
        return GetRemainingCapacity(nugget.ResourceType, includeUntypedStorages: true, applyResourceLimit: applyResourceLimit, valueType: valueType) >= requiredCapacity;
    }

    /// <summary>
    /// Total of a resource type the ship can draw on for construction. includeAnticipated switches
    /// between counting crew loads and counting planned deliveries, pickups, construction deltas
    /// and unreceived pre-purchases.
    /// </summary>
    public int GetUsableConstructionResourceTotal(ID<ResourceRules> resourceType, bool includeAnticipated, MPValueType valueType = MPValueType.Confirmed)
    {
        int res = 0;
        
        if (includeAnticipated)
        {
            // The construction manager is optional; without one, no anticipated delta is added.
            ConstructionManager? manager = Ship.OptionalConstructionManager;
            if (manager != null)
                res += manager.GetAnticipatedResourceDelta(resourceType);
        }
        
        // Nuggets count when they intersect the ship's bounding circle, widened by the crew's
        // lose-home-ship warning distance.
        Circle nearbyCircle = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
        // Under this mode rule, the selectors make nuggets flagged BelongsToPlayer contribute 0.
        if (Sim.Mode.DontUsePlayerNuggetsForConstruction(Ship))
        {
            if (includeAnticipated)
            {
                // Each nugget adds its quantity less pending pickups. Example: a nugget of 5 with
                // 2 promised adds 3.
                res += Sim.Nuggets.DetCountIntersectingWith(resourceType, nearbyCircle, 
                    n => (n.Flags & NuggetFlags.BelongsToPlayer) == 0 ? n.Quantity - GetAnticipatedPickUp(n, valueType) : 0);
            }
            else
            {
                res += Sim.Nuggets.DetCountIntersectingWith(resourceType, nearbyCircle, 
                    n => (n.Flags & NuggetFlags.BelongsToPlayer) == 0 ? n.Quantity : 0);
            }
        }
        else if (includeAnticipated)
        {
            res += Sim.Nuggets.DetCountIntersectingWith(resourceType, nearbyCircle, 
                n => n.Quantity - GetAnticipatedPickUp(n, valueType));
        }
        else
        {
            // Without a selector, every matching nugget in the circle counts at full quantity.
            res += Sim.Nuggets.DetCountIntersectingWith(resourceType, nearbyCircle);
        }
        
        using TempList<Ship> usableConstructionShips = TempList<Ship>.Alloc();
        GetUsableConstructionResourceShips(usableConstructionShips);
        foreach (Ship ship in usableConstructionShips)
        {
            // Only stored amounts count here. With includeAnticipated, planned deliveries and
            // pickups adjust each ship's figure.
            res += ship.Resources.GetResourceTotal(resourceType, includeStored: true,
                                                   includeCarried: false, includeOffShipCarried: false,
                includeAnticipatedDeliveries: includeAnticipated, includeAnticipatedPickups: includeAnticipated,
                                                   valueType);
        }

        // Carried resources are added here only when anticipated values are not requested.
        // Otherwise they are among the anticipated deliveries GetResourceTotal adds above.
        if (!includeAnticipated)
        {
            using TempList<CrewSoul> usableConstructionCrew = TempList<CrewSoul>.Alloc();
            // The crew search is handed the usable ships just collected, so the crew are gathered
            // in relation to those ships.
            GetUsableConstructionResourceCrew(resourceType, usableConstructionCrew, usableConstructionShips, false);
            foreach (CrewSoul crew in usableConstructionCrew)
            {
                int carrying = crew.CarriedResource.QuantityOfType(resourceType);
                res += carrying;
            }
        }

        // ReSharper disable once InvertIf
        if (includeAnticipated)
        {
            // Include pre-purchased resources we have not received yet.
            using TempList<Ship> buyableConstructionShips = TempList<Ship>.Alloc();
            GetBuyableConstructionResourceShips(buyableConstructionShips);
            foreach (Ship ship in buyableConstructionShips)
            {
                // Reads what each selling ship holds as pre-purchased for this ship (the key is
                // Ship, not ship).
                res += ship.Resources._prePurchaseHandler.GetPrePurchasedQuantity(Ship, resourceType);
            }
        }

        return res;
    }

    /// <summary>
    /// Calculates the total capacity for the resource type on the ships whose resources are usable for construction.
    /// </summary>
    public int GetUsableConstructionResourceCapacity(ID<ResourceRules> resourceType)
    {
        int res = 0;
        using TempList<Ship> usableConstructionShips = TempList<Ship>.Alloc();
        GetUsableConstructionResourceShips(usableConstructionShips);
        foreach (Ship ship in usableConstructionShips)
        {
            // Sums every usable ship's capacity for the type, including this ship when it is in
            // the list.
            res += ship.Resources.GetCapacityTotal(resourceType);
        }
        
        return res;
    }

    /// <summary>
    /// Sums, over the ships selling this type, the stock each could sell. Each ship's share is
    /// already clamped at zero.
    /// </summary>
    public int GetBuyableConstructionResourcesTotal(ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed)
    {
        int res = 0;
        using TempList<Ship> buyableShips = TempList<Ship>.Alloc();
        GetBuyableConstructionResourceShips(buyableShips, resourceType);
        foreach (Ship ship in buyableShips)
        {
            res += ship.Resources.GetBuyableConstructionResources(resourceType, valueType);
        }
        return res;
    }

    /// <summary>
    /// Adds one entry per selling ship with stock, priced by the game mode for that ship's player.
    /// Example: ship A with 5 at price 3 and ship B with 7 at price 2 give two entries.
    /// </summary>
    public void GetBuyableConstructionResourceTotals(ID<ResourceRules> resourceType, CostedQuantities collection,
                                                     MPValueType valueType = MPValueType.Confirmed)
    {
        using TempList<Ship> buyableShips = TempList<Ship>.Alloc();
        GetBuyableConstructionResourceShips(buyableShips, resourceType);
        foreach (Ship ship in buyableShips)
        {
            int quantity = ship.Resources.GetBuyableConstructionResources(resourceType, valueType);
            // Ships with nothing to sell are skipped, so the collection holds no zero-quantity
            // entries.
            if (quantity <= 0)
                continue;

            int price = Sim.Mode.GetResourceBuyCost(resourceType, ship.Metadata.PlayerIndex);
            collection.Add(quantity, price);
        }
    }

    /// <summary>
    /// How much of <paramref name="resourceType"/> can be bought from this ship.
    /// </summary>
    public int GetBuyableConstructionResources(ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed)
    {
        // Only stored resources count as sellable, less the pickups already promised from them;
        // carried and incoming resources are left out.
        int total = GetResourceTotal(resourceType, includeStored: true, includeCarried: false, includeOffShipCarried: false,
                                     includeAnticipatedDeliveries: false, includeAnticipatedPickups: true, valueType: valueType);
        // Promised pickups can exceed stock. The clamp keeps a negative figure from reducing
        // totals summed across ships.
        return Math.Max(total, 0);
    }

    /// <summary>
    /// Per-type form of GetUsableConstructionResourceTotal over every type in
    /// Ship.Rules.ConstructionResources. It follows the same steps and writes into the caller's
    /// dictionary through AddCount.
    /// </summary>
    public void GetUsableConstructionResources([NotNull] Dictionary<ID<ResourceRules>, int> resources, 
        bool includeAnticipated, MPValueType valueType = MPValueType.Confirmed)
    {
        if (resources == null)
            throw new ArgumentNullException(nameof(resources));

        if (includeAnticipated)
        {
            ConstructionManager? manager = Ship.OptionalConstructionManager;
            if (manager != null)
            {
                foreach (ID<ResourceRules> resourceType in Ship.Rules.ConstructionResources)
                {
                    resources.AddCount(resourceType, manager.GetAnticipatedResourceDelta(resourceType));
                }
            }
        }
        
        Circle nearbyCircle = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
        // The mode rule is read once and reused for every resource type in the loop.
        bool dontUsePlayerNuggets = Sim.Mode.DontUsePlayerNuggetsForConstruction(Ship);
        foreach (ID<ResourceRules> resourceType in Ship.Rules.ConstructionResources)
        {
            int nuggetCount;
            if (dontUsePlayerNuggets)
            {
                if (includeAnticipated)
                {
                    nuggetCount = Sim.Nuggets.DetCountIntersectingWith(resourceType, nearbyCircle, 
                        n => (n.Flags & NuggetFlags.BelongsToPlayer) == 0 ? n.Quantity - GetAnticipatedPickUp(n, valueType) : 0);
                }
                else
                {
                    nuggetCount = Sim.Nuggets.DetCountIntersectingWith(resourceType, nearbyCircle, 
                        n => (n.Flags & NuggetFlags.BelongsToPlayer) == 0 ? n.Quantity : 0);
                }
            }
            else if (includeAnticipated)
            {
                nuggetCount = Sim.Nuggets.DetCountIntersectingWith(resourceType, nearbyCircle, 
                    n => n.Quantity - GetAnticipatedPickUp(n, valueType));
            }
            else
            {
                nuggetCount = Sim.Nuggets.DetCountIntersectingWith(resourceType, nearbyCircle);
            }

            resources.AddCount(resourceType, nuggetCount);
        }

        using TempList<Ship> usableConstructionShips = TempList<Ship>.Alloc();
        GetUsableConstructionResourceShips(usableConstructionShips);
        foreach (Ship ship in usableConstructionShips)
        {
            // The local function captures the loop's ship, so each call totals the construction
            // types for that ship only.
            generateResources();

            // ReSharper disable once VariableHidesOuterVariable
            void generateResources()
            {
                foreach (ID<ResourceRules> resourceType in Ship.Rules.ConstructionResources)
                {
                    int total = ship.Resources.GetResourceTotal(resourceType, includeStored: true,
                                                                includeCarried: false, includeOffShipCarried: false,
                        includeAnticipatedDeliveries: includeAnticipated, includeAnticipatedPickups: includeAnticipated,
                                                                valueType);
                    resources.AddCount(resourceType, total);
                }
            }
        }

        if (!includeAnticipated)
        {
            using TempList<CrewSoul> usableConstructionCrew = TempList<CrewSoul>.Alloc();
            // This overload takes no type, so each crew member's load is added under whatever type
            // it carries.
            GetUsableConstructionResourceCrew(usableConstructionCrew, usableConstructionShips, false);
            foreach (CrewSoul crew in usableConstructionCrew)
            {
                resources.AddCount(crew.CarriedResource.Type, crew.CarriedResource.Quantity);
            }
        }

        // ReSharper disable once InvertIf
        if (includeAnticipated)
        {
            // Include pre-purchased resources we have not received yet.
            using TempList<Ship> buyableConstructionShips = TempList<Ship>.Alloc();
            GetBuyableConstructionResourceShips(buyableConstructionShips);
            foreach (Ship ship in buyableConstructionShips)
            {
                // Adds every type this seller has pre-purchased for this ship, each at its total
                // quantity across price entries.
                if (ship.Resources._prePurchaseHandler.TryGetPrePurchases(Ship, out IReadOnlyCostedResourceMap? purchases))
                {
                    foreach ((ID<ResourceRules> type, IReadOnlyCostedQuantities costedQuantities) in purchases)
                    {
                        resources.AddCount(type, costedQuantities.GetTotalQuantity());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds one priced collection per construction type that some ship sells. Empty collections
    /// are disposed at once, so only collections placed in the dictionary remain, and the caller
    /// owns them.
    /// </summary>
    public void GetBuyableConstructionResources(
        [NotNull] Dictionary<ID<ResourceRules>, CostedQuantities> resources, MPValueType valueType = MPValueType.Confirmed)
    {
        if (resources == null)
            throw new ArgumentNullException(nameof(resources));

        foreach (ID<ResourceRules> resourceType in Ship.Rules.ConstructionResources)
        {
            CostedQuantities collection = CostedQuantities.Alloc();
            GetBuyableConstructionResourceTotals(resourceType, collection, valueType);
            if (collection.Count > 0)
            {
                resources.Add(resourceType, collection);
            }
            else
            {
                collection.Dispose();
            }
        }
    }
    
    /// <summary>
    /// Pre-purchases an amount of resources at the given price.
    /// </summary>
    public void AddPrePurchaseResources(Ship purchaser, ID<ResourceRules> resourceType, int amount, int price)
    {
        // Called on the seller's manager; the record is stored on this ship's handler under the
        // purchaser.
        _prePurchaseHandler.AddPrePurchase(purchaser, resourceType, amount, price);
    }

    /// <summary>
    /// Pre-purchases an amount of buyable resources. 
    /// </summary>
    /// <param name="totalCost">Returns the total cost paid for the amount returned.</param>
    /// <returns>Returns the amount pre-purchased.</returns>
    public int PrePurchaseBuyableResources(ID<ResourceRules> resourceType, int amount, out int totalCost)
    {
        // Negative amounts are rejected. Zero returns before any pooled list is taken.
        if (amount < 0)
            throw new ArgumentOutOfRangeException(nameof(amount));
        
        if (amount == 0)
        {
            totalCost = 0;
            return 0;
        }
        
        using TempList<Ship> buyableShips = TempList<Ship>.Alloc();
        // Buys from sellers in list order, taking from each up to its buyable stock, until the
        // amount is met.
        GetBuyableConstructionResourceShips(buyableShips, resourceType);
        int pruchased = 0;
        totalCost = 0;
        foreach (Ship ship in buyableShips)
        {
            int quantity = ship.Resources.GetBuyableConstructionResources(resourceType);
            // Example: amount 10, ship A with 4 at price 3, ship B with 8 at price 2. A gives 4
            // for 12 and B gives 6 for 12, so 10 is returned with totalCost 24. If the sellers run
            // short, less than requested is returned.
            int amountToBuy = Math.Min(amount, quantity);
            int price = Sim.Mode.GetResourceBuyCost(resourceType, ship.Metadata.PlayerIndex);
            // The record goes on the seller's handler with this Ship as purchaser, which is where
            // the totals and spend paths look it up.
            ship.Resources.AddPrePurchaseResources(Ship, resourceType, amountToBuy, price);
            totalCost += amountToBuy * price;
            pruchased += amountToBuy;
            amount -= amountToBuy;
            if (amount <= 0)
                break;
        }

        return pruchased;
    }

    /// <summary>
    /// Cancels pre-purchases and create resource transfer jobs that we're receiving back for the given amount and returns the net resource cost we payed.
    /// </summary>
    /// <param name="resourceType">The type of resource we want to cancel purchases for.</param>
    /// <param name="amount">The total amount to cancel.</param>
    /// <returns>The amount actually cancelled.</returns>
    public CostedQuantityTotal CancelRefundableResources(ID<ResourceRules> resourceType, int amount)
    {
        // A zero request returns an empty total without gathering anything.
        if (amount == 0)
            return default;

        using TempList<(object Purchaser, int Quantity, int Price)> refundables = TempList<(object Purchaser, int Quantity, int Price)>.Alloc();
        // The inner scope returns the ship list once its pre-purchase entries have been copied
        // into refundables.
        using (TempList<Ship> refundableShips = TempList<Ship>.Alloc())
        {
            GetBuyableConstructionResourceShips(refundableShips, resourceType);
            foreach (Ship ship in refundableShips)
            {
                if (ship.Resources._prePurchaseHandler.TryGetPrePurchases(Ship, resourceType, out IReadOnlyCostedQuantities? prePurchases))
                {
                    foreach ((int quantity, int price) in prePurchases)
                    {
                        // Each price entry keeps its selling ship as the purchaser object; the
                        // switch below uses it to pick how to cancel.
                        refundables.Add((ship, quantity, price));
                    }
                }
            }
        }

        // Include our own transfer jobs that we can cancel to receive a refund.
        foreach (Ships.Crew.Jobs.ResourceTransferJob job in _manualTransferJobs)
        {
            // Buy and recycle manual transfer jobs with confirmed requested resources are also
            // refundable, each at its own price per resource.
            if (job.TradeType is Ships.Crew.Jobs.TradeType.Buy or Ships.Crew.Jobs.TradeType.Recycle)
            {
                // ReSharper disable once UseDeconstructionOnParameter
                int quantity = job.ResourcesRequested.GetValue(MPValueType.Confirmed);
                if (quantity <= 0)
                    continue;
                
                refundables.Add((job, job.ResourcesRequested.Confirmed, job.PricePerResource));
            }
        }
        
        // Accumulates both the cancelled quantity and its cost across every entry that is
        // cancelled.
        CostedQuantityTotal result = default;
        // Cancel the most expensive purchases first.
        foreach ((object purchaser, int quantity, int _) in refundables.OrderBy(c => -c.Price))
        {
            // Example: amount 5 with entries (ship, 3 at price 4) and (job, 4 at price 2). The
            // price-4 entry is cancelled first for 3, then 2 come from the job.
            int purchaseQuantity = Math.Min(amount, quantity);
            // refundables holds only ships and jobs, so the throwing arm marks an entry of any
            // other kind.
            CostedQuantityTotal bought = purchaser switch
            {
                Ship ship => ship.Resources._prePurchaseHandler.RemovePrePurchases(Ship, resourceType, purchaseQuantity),
                Ships.Crew.Jobs.ResourceTransferJob job => job.Cancel(purchaseQuantity, true),
                _ => throw new ArgumentOutOfRangeException()
            };
            // Subtracts what the cancellation reports rather than what was asked, so a shortfall
            // carries over to the next entry.
            amount -= bought.Quantity;
            result += bought;
            if (amount <= 0)
                break;
        }

        return result;
    }
    
    /// <summary>
    /// Returns the total resources we can refund if we cancel buy jobs etc.
    /// </summary>
    public void GetRefundableConstructionResources(
        Dictionary<ID<ResourceRules>, CostedQuantities> resources, 
        MPValueType valueType = MPValueType.Confirmed)
    {
        if (resources == null)
            throw new ArgumentNullException(nameof(resources));

        using TempList<Ship> refundableShips = TempList<Ship>.Alloc();
        // Gathers pre-purchase records from every seller of any type, grouped by resource type
        // into the caller's dictionary.
        GetBuyableConstructionResourceShips(refundableShips);
        foreach (Ship ship in refundableShips)
        {
            if (ship.Resources._prePurchaseHandler.TryGetPrePurchases(Ship, out IReadOnlyCostedResourceMap? prePurchases))
            {
                foreach ((ID<ResourceRules> type, IReadOnlyCostedQuantities refundable) in prePurchases)
                {
                    if (!resources.TryGetValue(type, out CostedQuantities? buyCollection))
                    {
                        // A collection is allocated only when a type is first seen; like the
                        // others in the dictionary, it belongs to the caller.
                        resources.Add(type, buyCollection = CostedQuantities.Alloc());
                    }

                    buyCollection.Add(refundable);
                }
            }
        }
        
        // Include our own transfer jobs that we can "cancel" to receive a refund.
        foreach (Ships.Crew.Jobs.ResourceTransferJob job in _manualTransferJobs)
        {
            if (job.TradeType is Ships.Crew.Jobs.TradeType.Buy or Ships.Crew.Jobs.TradeType.Recycle)
            {
                // Unlike the cancel path, this reads the requested quantity at the caller's
                // valueType.
                int quantity = job.ResourcesRequested.GetValue(valueType);
                if (quantity <= 0) 
                    continue;
                
                if (!resources.TryGetValue(job.ResourceType, out CostedQuantities? buyCollection))
                {
                    resources.Add(job.ResourceType, buyCollection = CostedQuantities.Alloc());
                }

                buyCollection.Add(quantity, job.PricePerResource);
            }
        }
    }

    /// <summary>
    /// Returns the total resources we can refund if we cancel buy jobs etc.
    /// </summary>
    public int GetRefundableConstructionResources(ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed)
    {
        // Single-type count of the same refundables: pre-purchases held for this ship, plus
        // matching buy and recycle jobs.
        int refundableAmount = 0;
        
        using TempList<Ship> refundableShips = TempList<Ship>.Alloc();
        GetBuyableConstructionResourceShips(refundableShips);
        foreach (Ship ship in refundableShips)
        {
            refundableAmount += ship.Resources._prePurchaseHandler.GetPrePurchasedQuantity(Ship, resourceType);
        }
        
        // Include our own transfer jobs that we can "cancel" to receive a refund.
        foreach (Ships.Crew.Jobs.ResourceTransferJob job in _manualTransferJobs)
        {
            // The pattern binds tighter than &&, so this reads as (Buy or Recycle) and the same
            // resource type.
            if (job.TradeType is Ships.Crew.Jobs.TradeType.Buy or Ships.Crew.Jobs.TradeType.Recycle && job.ResourceType == resourceType)
            {
                refundableAmount += job.ResourcesRequested.GetValue(valueType);
            }
        }

        return refundableAmount;
    }

    /// <summary>
    /// Spends as many construction resources of the specific type as requested. Buys from other ships if needed.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public void SpendConstructionResources(ID<ResourceRules> resourceType, int amount)
    {
        // Negative amounts are rejected and zero does nothing. Any other amount must be fully
        // covered, or the method throws once every pool is used up.
        if (amount < 0)
            throw new ArgumentOutOfRangeException(nameof(amount));

        if (amount == 0)
            return;
        
        // Try to take from resource nuggets and stuff directly usable for construction first without taking pick up ranges and turrets into account.
        using TempList<Nugget> usableNuggets = TempList<Nugget>.Alloc();
        // Nuggets are taken first. SubtractResources reports how much it actually removed, and
        // that is what reduces the amount.
        GetUsableConstructionResourceNuggets(resourceType, usableNuggets, true);
        foreach (Nugget nugget in usableNuggets)
        {
            int toSubtract = Math.Min(amount, nugget.Quantity);
            amount -= ((IResourceSource)nugget).SubtractResources(toSubtract);
            if (amount <= 0)
                return;
        }

        using TempList<Ship> usableConstructionShips = TempList<Ship>.Alloc();
        GetUsableConstructionResourceShips(usableConstructionShips);
        foreach (Ship ship in usableConstructionShips)
        {
            using TempList<(IResourceSource Source, int Amount)> availableSources = TempList<(IResourceSource Source, int Amount)>.Alloc();
            // Only the ship's storages and grids are listed here (the nuggets were used above), at
            // their whole content: pickups promised to crew are not held back.
            ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, availableSources, includeAnticipatedPickups: false);
            // Sorting with CompareSourcesForTaking drains the sources in the same order of
            // preference used to pick the best sending source.
            availableSources.Sort(CompareSourcesForTaking);
            for (int i = 0; i < availableSources.Count; i++)
            {
                IResourceSource source = availableSources[i].Source;
                int quantity = availableSources[i].Amount;
                int toSubtract = Math.Min(amount, quantity);
                amount -= source.SubtractResources(toSubtract);
                if (amount <= 0)
                    return;
            }
        }

        // Carried resources should be taken last, as the crew should load up before starting the block of construction.
        using TempList<CrewSoul> usableConstructionCrew = TempList<CrewSoul>.Alloc();
        // The crew are gathered against the same usable ships as above; crew loads come after all
        // storages.
        GetUsableConstructionResourceCrew(resourceType, usableConstructionCrew, usableConstructionShips, true);
        foreach (CrewSoul crew in usableConstructionCrew)
        {
            int carrying = crew.CarriedResource.QuantityOfType(resourceType);
            // The crew member leaves the job while its load changes. It rejoins only if something
            // is left, so an emptied crew member stays unassigned.
            Ships.Crew.Jobs.ResourceTransferJob? job = crew.Job as Ships.Crew.Jobs.ResourceTransferJob;
            job?.UnassignCrew(crew);
            // Example: carrying 6 with 4 still needed leaves 2; the crew member is reassigned and
            // the method returns.
            int toSubtract = Math.Min(carrying, amount);
            crew.CarriedResource = crew.CarriedResource.SubtractQuantity(toSubtract);
            if (crew.CarriedResource.Quantity > 0)
            {
                job?.AssignCrew(crew);
            }
            amount -= toSubtract;
            if (amount <= 0)
                return;
        }

        using TempList<Ship> buyableConstructionShips = TempList<Ship>.Alloc();
        // Last come the sellers' own storages, and only up to what each has pre-purchased for this
        // ship.
        GetBuyableConstructionResourceShips(buyableConstructionShips, resourceType);
        foreach (Ship ship in buyableConstructionShips)
        {
            if (ship.Resources._prePurchaseHandler.TryGetPrePurchases(Ship, resourceType, out IReadOnlyCostedQuantities? prePurchases))
            {
                using TempList<(IResourceSource Source, int Amount)> availableSources = TempList<(IResourceSource Source, int Amount)>.Alloc();
                ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, availableSources);
                availableSources.Sort(CompareSourcesForTaking);
                // left caps how much is taken from this seller. Example: 5 pre-purchased with 8
                // needed takes at most 5 here, and the other 3 must come from the next seller.
                int left = prePurchases.GetTotalQuantity();
                for (int i = 0; i < availableSources.Count && left > 0; i++)
                {
                    IResourceSource source = availableSources[i].Source;
                    int quantity = availableSources[i].Amount;
                    // Limited three ways: the amount still needed, the pre-purchase left on this
                    // seller, and the source's contents.
                    int toSubtract = Math.Min(Math.Min(amount, left), quantity);
                    int realSubtracted = source.SubtractResources(toSubtract);
                    amount -= realSubtracted;
                    left -= realSubtracted;
                    if (amount <= 0)
                        return;
                }
            }
        }
        
        // If we've checked all sources and still haven't found enough, something must have gone wrong.
        throw new InvalidOperationException("Tried to spend more resources than we had.");
    }
}
