/*
 * Pooled, mutable cost record made of a credit amount and two sorted maps of resource counts:
 * resources paid from stock and resources bought. Instances come from ObjectPool through Alloc and
 * go back through Dispose, which clears them via the deinitializer set in the static constructor.
 * Costs can be combined with a multiplier or filtered by sign, compared by total value, turned
 * into plain or markup text, and checked against a player's spendable money and a ship's usable
 * construction resources. GetItemFinalCost builds a final cost from a base cost by buying missing
 * resources from priced lots and refunding negative amounts, pricing them with GetTotalBuyCost and
 * GetTotalRefund.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Pooling;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships
{
    internal class ShipCost : IDisposable, IComparable<ShipCost>, IEquatable<ShipCost>
    {
        static ShipCost()
        {
            // The private constructor leaves this allocator as the way the pool creates instances,
            // and the deinitializer empties a recycled instance so a later Alloc does not inherit
            // the previous user's credits or counts.
            ObjectPool<ShipCost>.Allocator = () => new ShipCost();
            ObjectPool<ShipCost>.Deinitializer = obj =>
            {
                obj.Clear();
            };
        }

        /// <summary>
        /// Can be negative: AddOnlyRefunds adds negative credits and GetItemFinalCost subtracts
        /// refund money.
        /// </summary>
        public int Credits;

        /// <summary>
        /// Resource counts paid from existing stock, with negative counts standing for resources
        /// returned. The comparer fixes enumeration order, which GetHashCode and the text builders
        /// depend on. Entries with a zero count may be present; GetHashCode and GetAllResourceTypes
        /// skip them.
        /// </summary>
        public readonly SortedDictionary<ID<ResourceRules>, int> Resources = new(ResourceIDComparer.Instance);

        /// <summary>
        /// Share of each resource covered by buying (positive) or refunded for money (negative);
        /// GetItemFinalCost fills it alongside Resources for the same type.
        /// </summary>
        public readonly SortedDictionary<ID<ResourceRules>, int> BoughtResources = new(ResourceIDComparer.Instance);

        /// <summary>
        /// Checks map sizes, not values, so a map holding only zero-count entries makes this false.
        /// </summary>
        public bool IsEmpty => Credits == 0 && Resources.Count == 0 && BoughtResources.Count == 0;

        /// <summary>
        /// Credits plus Resources priced at each resource's BuyPrice; BoughtResources add nothing
        /// here. Example: Credits 100 and 3 units of a resource with BuyPrice 20 gives 160.
        /// </summary>
        public int TotalValue
        {
            get
            {
                var sum = Credits;
                foreach (var (type, amount) in Resources)
                    sum += type.GetResourceRules().BuyPrice * amount;
                return sum;
            }
        }

        private ShipCost() { }

        /// <summary>
        /// The caller owns the returned instance and should Dispose it, usually with a using
        /// declaration, so it returns to the pool.
        /// </summary>
        public static ShipCost Alloc(int credits = 0) { var result = ObjectPool<ShipCost>.Alloc(); result.Credits = credits; return result; }

        public static ShipCost Alloc(ShipCost copyFrom)
        {
            if (copyFrom == null) throw new ArgumentNullException(nameof(copyFrom));
            // Copying is adding the source with factor 1 onto a freshly cleared instance.
            var result = Alloc();
            result.AddCosts(copyFrom);
            return result;
        }

        /// <summary>
        /// Returns this instance to the pool; any reference kept afterwards points at an object
        /// that may be cleared and handed out again.
        /// </summary>
        public void Dispose() => ObjectPool<ShipCost>.Recycle(this);

        public void Clear()
        {
            Credits = 0;
            Resources.Clear();
            BoughtResources.Clear();
        }

        /// <summary>
        /// Adds every part of other multiplied by factor; factor -1 subtracts. Example: other with
        /// 50 credits and 2 of a resource, factor 3, adds 150 credits and 6 of that resource.
        /// </summary>
        public void AddCosts(ShipCost other, int factor = 1)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            Credits += other.Credits * factor;
            foreach (var (type, amount) in other.Resources)
                Resources.AddCount(type, amount * factor);
            foreach (var (type, amount) in other.BoughtResources)
                BoughtResources.AddCount(type, amount * factor);
        }

        /// <summary>
        /// Filters each credit and resource entry on its own, so a mixed cost contributes only its
        /// positive parts; this is the counterpart of AddOnlyRefunds.
        /// </summary>
        public void AddOnlyExpenses(ShipCost other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            if (other.Credits > 0) Credits += other.Credits;
            foreach (var (type, amount) in other.Resources)
                if (amount > 0) Resources.AddCount(type, amount);
            foreach (var (type, amount) in other.BoughtResources)
                if (amount > 0) BoughtResources.AddCount(type, amount);
        }

        /// <summary>
        /// Keeps only the negative parts of other, leaving this instance's expenses untouched.
        /// </summary>
        public void AddOnlyRefunds(ShipCost other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            if (other.Credits < 0) Credits += other.Credits;
            foreach (var (type, amount) in other.Resources)
                if (amount < 0) Resources.AddCount(type, amount);
            foreach (var (type, amount) in other.BoughtResources)
                if (amount < 0) BoughtResources.AddCount(type, amount);
        }

        public bool Equals(ShipCost other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (Credits != other.Credits) return false;
            // Each map is checked from both sides so an entry present in only one instance is
            // still compared; values are read with GetCount instead of by key presence, so the two
            // maps may hold different key sets.
            foreach (var (type, amount) in Resources)
                if (other.Resources.GetCount(type) != amount) return false;
            foreach (var (type, amount) in other.Resources)
                if (Resources.GetCount(type) != amount) return false;
            foreach (var (type, amount) in BoughtResources)
                if (other.BoughtResources.GetCount(type) != amount) return false;
            foreach (var (type, amount) in other.BoughtResources)
                if (BoughtResources.GetCount(type) != amount) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is ShipCost other && Equals(other);

        /// <summary>
        /// Zero amounts are skipped so an entry holding zero adds nothing to the hash; the sorted
        /// maps feed entries in the same order for instances with the same contents.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode h = new HashCode();
            h.Add(Credits);
            foreach (var (type, amount) in Resources)
                if (amount != 0)
                {
                    h.Add(type);
                    h.Add(amount);
                }
            foreach (var (type, bough) in BoughtResources)
                if (bough != 0)
                {
                    h.Add(type);
                    h.Add(bough);
                }

            return h.ToHashCode();
        }

        /// <summary>
        /// Orders by TotalValue alone, so a result of 0 does not mean Equals is true; a null other
        /// sorts before every instance.
        /// </summary>
        public int CompareTo(ShipCost other)
        {
            if (other == null) return 1;
            return TotalValue.CompareTo(other.TotalValue);
        }

        /// <summary>
        /// Plain debug text: credits appear when nonzero or when Resources is empty, so an empty
        /// cost prints "Credits:0". Example: no credits, Resources {X:2}, BoughtResources {X:3}
        /// gives "X:2+3".
        /// </summary>
        public override string ToString()
        {
            using var _0 = TempStringBuilder.Alloc(out var s);
            if (Credits != 0 || Resources.Count == 0)
                s.Append($"Credits:{Credits}");
            using var types = TempList<ID<ResourceRules>>.Alloc();
            // Gathers types from both maps so a resource that appears only as bought is listed
            // too.
            GetAllResourceTypes(types);
            foreach (var type in (List<ID<ResourceRules>>)types)
            {
                if (s.Length > 0) s.Append(", ");
                var count = Resources.GetCount(type);
                var bCount = BoughtResources.GetCount(type);
                if (bCount != 0)
                    s.Append($"{type}:{count}+{bCount}");
                else
                    s.Append($"{type}:{count}");
            }
            return s.ToString();
        }

        /// <summary>
        /// Builds markup text using Resources only; BoughtResources are not shown. Credits are
        /// printed when nonzero or, in InstantCredits construction mode, even at zero. With
        /// showInsufficientCredits the game is passed to the formatter, and with
        /// showInsufficientResources each amount goes along with the ship's usable total, read in
        /// Displayed form and including crew resources in CrewResources mode. Every amount is
        /// multiplied by factor.
        /// </summary>
        public string GetXmlCostText(Ship contextShip, bool showInsufficientCredits = true, bool showInsufficientResources = true, bool resourcesOnOwnLine = false, int factor = 1)
        {
            if (contextShip == null) throw new ArgumentNullException(nameof(contextShip));
            using var _0 = TempStringBuilder.Alloc(out var s);
            if (Credits != 0 || contextShip.Sim.Mode.GetConstructionMode(contextShip) == ConstructionMode.InstantCredits)
            {
                s.Append(showInsufficientCredits ? (Credits * factor).ToXmlCostString(contextShip.Game) : (Credits * factor).ToXmlCostString());
                if (resourcesOnOwnLine) s.AppendLine();
            }
            foreach (var (type, amount) in Resources)
            {
                // No separator right after the line break that resourcesOnOwnLine adds; Trim at
                // the end drops a trailing break when no resources follow.
                if (s.Length > 0 && s[s.Length - 1] != '\n') s.Append(", ");
                var rules = type.GetResourceRules();
                s.Append(showInsufficientResources ? rules.GetXmlResourceCostString(amount * factor, contextShip.Resources.GetUsableConstructionResourceTotal(type, contextShip.Sim.Mode.GetConstructionMode(contextShip) == ConstructionMode.CrewResources, MPValueType.Displayed)) : rules.GetXmlResourceCostString(amount * factor));
            }
            return s.ToString().Trim();
        }

        /// <summary>
        /// Same layout as the ship-aware overload but without any affordability data, and zero
        /// credits are never printed.
        /// </summary>
        public string GetXmlCostText(bool resourcesOnOwnLine = false, int factor = 1)
        {
            using var _0 = TempStringBuilder.Alloc(out var s);
            if (Credits != 0)
            {
                s.Append((Credits * factor).ToXmlCostString());
                if (resourcesOnOwnLine) s.AppendLine();
            }
            foreach (var (type, amount) in Resources)
            {
                if (s.Length > 0 && s[s.Length - 1] != '\n') s.Append(", ");
                var rules = type.GetResourceRules();
                s.Append(rules.GetXmlResourceCostString(amount * factor));
            }
            return s.ToString().Trim();
        }

        /// <summary>
        /// Credits fall short only when the scaled credit cost is positive, exceeds the player's
        /// spendable money and debt is not allowed. Example: Credits 40, factor 2, spendable 70
        /// gives 80 &gt; 70, so insufficient. Only positive scaled resource amounts are checked,
        /// against the ship's usable totals for valueType. Types that fall short are appended to
        /// insufficientResources without clearing it first, so a non-empty list makes the result
        /// false. BoughtResources are not checked.
        /// </summary>
        public bool CanPlayerAfford(int playerIndex, Ship contextShip, out bool insufficientCredits, List<ID<ResourceRules>> insufficientResources, MPValueType valueType, int factor = 1, bool allowCreditDebt = false)
        {
            if (contextShip == null) throw new ArgumentNullException(nameof(contextShip));
            if (insufficientResources == null) throw new ArgumentNullException(nameof(insufficientResources));
            insufficientCredits = !allowCreditDebt && Credits * factor > 0 && Credits * factor > contextShip.Game.Mode.GetSpendableMoney(playerIndex);
            foreach (var (type, amount) in Resources)
                if (amount * factor > 0)
                {
                    var usable = contextShip.Resources.GetUsableConstructionResourceTotal(type, contextShip.Sim.Mode.GetConstructionMode(contextShip) == ConstructionMode.CrewResources, valueType);
                    if (amount * factor > usable) insufficientResources.Add(type);
                }
            return !insufficientCredits && insufficientResources.Count == 0;
        }

        public bool CanPlayerAfford(int playerIndex, Ship contextShip, MPValueType valueType, int factor = 1, bool allowCreditDebt = false)
        {
            // Pooled scratch list for the detailed overload, returned when the method exits.
            using var insufficientResources = TempList<ID<ResourceRules>>.Alloc();
            return CanPlayerAfford(playerIndex, contextShip, out var _, insufficientResources, valueType, factor, allowCreditDebt);
        }

        public bool CanLocalPlayerAfford(Ship contextShip, out bool insufficientCredits, List<ID<ResourceRules>> insufficientResources, MPValueType valueType, int factor = 1, bool allowCreditDebt = false)
        {
            if (contextShip == null) throw new ArgumentNullException(nameof(contextShip));
            // Same check for the game's local player index.
            return CanPlayerAfford(contextShip.Game.LocalPlayerIndex, contextShip, out insufficientCredits, insufficientResources, valueType, factor, allowCreditDebt);
        }

        public bool CanLocalPlayerAfford(Ship contextShip, MPValueType valueType, int factor = 1, bool allowCreditDebt = false)
        {
            if (contextShip == null) throw new ArgumentNullException(nameof(contextShip));
            return CanPlayerAfford(contextShip.Game.LocalPlayerIndex, contextShip, valueType, factor, allowCreditDebt);
        }

        
        /// <summary>
        /// Appends each type with a nonzero count from either map once, then sorts by position in
        /// the game rules' resource list so output follows that order. A type missing from that
        /// list gets index -1 and sorts first.
        /// </summary>
        private void GetAllResourceTypes(List<ID<ResourceRules>> resourceTypes)
        {
            foreach (var (type, amount) in Resources)
                if (amount != 0) resourceTypes.Add(type);
            foreach (var (type, amount) in BoughtResources)
                if (amount != 0 && !resourceTypes.Contains(type)) resourceTypes.Add(type);
            resourceTypes.Sort((type1, type2) =>
            {
                var index1 = ((IList<ResourceRules>)GameApp.Rules.Resources).IndexOf(type1.GetResourceRules());
                var index2 = ((IList<ResourceRules>)GameApp.Rules.Resources).IndexOf(type2.GetResourceRules());
                return index1.CompareTo(index2);
            });
        }
        /// <summary>
        /// Credits take priority; a single missing resource is named with its plural name in upper
        /// case; several missing resources, or an empty list, use the generic text.
        /// </summary>
        public static string GetInsufficientText(bool insufficientCredits, List<ID<ResourceRules>> insufficientResources)
        {
            if (insufficientResources == null) throw new ArgumentNullException(nameof(insufficientResources));
            if (insufficientCredits) return Strings.GetText("BuildBox/InsufficientFunds");
            if (insufficientResources.Count == 1) return Strings.FormatText("BuildBox/InsufficientResourcesFmt", insufficientResources[0].GetResourceRules().GetPluralName().ToUpper());
            return Strings.GetText("BuildBox/InsufficientResources");
        }
        /// <summary>
        /// For each positive amount the shortfall beyond available stock is bought from the lot
        /// list up to what it offers. Example: amount 10, available 4, lots offering 5 gives needed
        /// 6 and purchased 5, so Resources gets 5, BoughtResources gets 5, and credits for 5 units
        /// (or 6 when addNeededResourceCosts) are added. For negative amounts refunds are capped by
        /// refundable stock: amount -4 with 3 refundable gives Resources -1, BoughtResources -3 and
        /// the refund taken from Credits. The caller owns the returned instance.
        /// </summary>
        public static ShipCost GetItemFinalCost<T>(SimRoot sim, ShipCost baseCost, Dictionary<ID<ResourceRules>, int> availableResources, Dictionary<ID<ResourceRules>, T> buyableResources, Dictionary<ID<ResourceRules>, T> refundableResources, BillOfSale billOfSale = null, bool addNeededResourceCosts = false)
            where T : IReadOnlyCostedQuantities
        {
            if (sim == null) throw new ArgumentNullException(nameof(sim));
            if (availableResources == null) throw new ArgumentNullException(nameof(availableResources));
            if (buyableResources == null) throw new ArgumentNullException(nameof(buyableResources));
            var result = Alloc();
            result.Credits += baseCost.Credits;
            foreach (var (type, amount) in baseCost.Resources)
            {
                if (amount > 0)
                {
                    buyableResources.TryGetValue(type, out var buy);
                    // Negative available stock counts as none.
                    var avl = Mathx.Max(availableResources.GetCount(type), 0);
                    var buyable = buy != null ? buy.GetTotalQuantity() : 0;
                    var needed = Mathx.Max(amount - avl, 0);
                    var purchased = Mathx.Min(needed, buyable);
                    result.Resources.AddCount(type, amount - purchased);
                    result.BoughtResources.AddCount(type, purchased);
                    // Pricing the whole shortfall includes units beyond the lots, which
                    // GetTotalBuyCost charges at the mode's buy cost.
                    var credits = GetTotalBuyCost(sim, buy, type, addNeededResourceCosts ? needed : purchased, billOfSale);
                    result.Credits += credits;
                }
                else if (amount < 0)
                {
                    refundableResources.TryGetValue(type, out var refund);
                    var refundable = refund != null ? refund.GetTotalQuantity() : 0;
                    var refunded = Mathx.Min(-amount, refundable);
                    result.Resources.AddCount(type, amount + refunded);
                    result.BoughtResources.AddCount(type, -refunded);
                    result.Credits -= GetTotalRefund(sim, refundableResources, type, refunded);
                }
            }
            return result;
        }

        public static int GetTotalBuyableCount<T>(IDictionary<ID<ResourceRules>, T> buyableResources, ID<ResourceRules> resourceType)
            where T : IReadOnlyCostedQuantities
        {
            buyableResources.TryGetValue(resourceType, out var buy);
            if (buy == null) return 0;
            return buy.GetTotalQuantity();
        }

        /// <summary>
        /// Buys from lots in list order, each giving an available count and unit price, then
        /// charges any remainder at the mode's buy cost. Example: lots (3 at 10) and (5 at 12),
        /// amount 6 costs 30 + 36 = 66; amount 10 costs 30 + 60 plus 2 units at the mode price. A
        /// null list prices everything at the mode price; a zero or negative amount costs 0.
        /// </summary>
        public static int GetTotalBuyCost(SimRoot sim, IReadOnlyCostedQuantities list, ID<ResourceRules> resourceType, int amount, BillOfSale billOfSale = null)
        {
            int result = 0;
            if (list != null)
            {
                for (int i = 0; amount > 0 && i < list.Count; i++)
                {
                    var (available, unitPrice) = list[i];
                    var purchased = Mathx.Min(amount, available);
                    result += purchased * unitPrice;
                    amount -= purchased;
                    if (billOfSale != null)
                    {
                        // Temporary per-lot price record, returned to the pool at the end of each
                        // iteration.
                        using var _1 = ShipCost.Alloc();
                        _1.Credits = unitPrice;
                        billOfSale.AddResourcePurchase(resourceType, _1, purchased);
                    }
                }
            }
            if (amount > 0)
                result += amount * sim.Mode.GetResourceBuyCost(resourceType);
            return result;
        }

        public static int GetTotalBuyCost<T>(SimRoot sim, Dictionary<ID<ResourceRules>, T> buyableResources, ID<ResourceRules> resourceType, int amount, BillOfSale billOfSale = null)
            where T : IReadOnlyCostedQuantities
        {
            // A type with no lot list gives null, so the whole amount is priced at the mode's buy
            // cost.
            buyableResources.TryGetValue(resourceType, out var buy);
            return GetTotalBuyCost(sim, buy, resourceType, amount, billOfSale);
        }

        public static int GetTotalRefundableCount<T>(Dictionary<ID<ResourceRules>, T> refundableResources, ID<ResourceRules> resourceType)
            where T : IReadOnlyCostedQuantities
        {
            // A missing type counts as zero refundable units.
            refundableResources.TryGetValue(resourceType, out var refund);
            if (refund == null) return 0;
            return refund.GetTotalQuantity();
        }

        public static int GetTotalRefund<T>(SimRoot sim, Dictionary<ID<ResourceRules>, T> refundableResources, ID<ResourceRules> resourceType, int amount)
            where T : IReadOnlyCostedQuantities
        {
            // A missing type refunds nothing; otherwise the lot list computes the refund for
            // amount.
            refundableResources.TryGetValue(resourceType, out var refund);
            if (refund == null) return 0;
            return refund.GetTotalRefund(amount);
        }

        /// <summary>
        /// Joins each resource as good-tagged markup with " + " and ends with " = " and the credit
        /// cost; an empty array yields only the " = cost" part.
        /// </summary>
        public static string GetCostEquation(ValueTuple<ID<ResourceRules>, int>[] resources, int cost)
        {
            using var _0 = TempStringBuilder.Alloc(out var s);
            for (var i = 0; i < resources.Length; i++)
            {
                var (type, amount) = resources[i];
                if (i > 0) s.Append(" + ");
                s.Append($"<good>{type.GetResourceRules().GetXmlResourceString(amount)}</good>");
            }
            s.Append($" = {cost.ToXmlCostString()}");
            return s.ToString();
        }
    }
}
