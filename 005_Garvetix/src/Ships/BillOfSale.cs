/*
 * Keeps a priced list of construction costs and deconstruction refunds, plus repair costs and crew
 * hires and fires, gathered from per-ship update descriptions, and formats it as localized text
 * with subtotals and a final cost or refund. Instances come from an object pool through Alloc with
 * a reference count of one, and are cleared and returned to the pool when Destroy runs. Physical
 * updates price each removal and addition against per-rules counts from the ship, so removing and
 * re-adding the same kind is charged at the sale price in both directions. Blueprint updates
 * always use full rules costs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Pooling;

namespace Garvetix.Ships;

internal class BillOfSale : ReferenceCounted
{
    /// <summary>
    /// Each key is a name plus a unit price and each value is a unit count. The same name at two
    /// prices gives two lines. The sorted dictionary orders and matches keys through
    /// Item.CompareTo: by name, then by price.
    /// </summary>
    public readonly SortedDictionary<Item, int> ConstructionCosts = new();
    public readonly SortedDictionary<Item, int> DeconstructionRefunds = new();
    public int TotalRepairsCost;
    public int CrewHired;
    public int CrewFired;

    /// <summary>
    /// Net of item lines only, leaving out repairs and crew. For example, 2 units at 50 built and 1
    /// unit at 30 refunded gives 100 - 30 = 70.
    /// </summary>
    public int ConstructionDeconstructionSubtotal =>
        ConstructionCosts.Sum(kvp => kvp.Key.MoneyPerItem * kvp.Value) -
        DeconstructionRefunds.Sum(kvp => kvp.Key.MoneyPerItem * kvp.Value);

    /// <summary>
    /// Everything charged: repairs, hired crew at the crew rule's per-head cost, and all
    /// construction lines.
    /// </summary>
    public int CostsSubtotal =>
        TotalRepairsCost +
        CrewHired * GameApp.Rules.Crew.CostPerCrew +
        ConstructionCosts.Sum(kvp => kvp.Key.MoneyPerItem * kvp.Value);

    public int RefundsSubtotal =>
        CrewFired * GameApp.Rules.Crew.RefundPerCrewman +
        DeconstructionRefunds.Sum(kvp => kvp.Key.MoneyPerItem * kvp.Value);

    /// <summary>
    /// A positive result is money owed and a negative one is money returned. Construction of 100
    /// plus repairs of 20, against refunds of 30, gives 90. If refunds reached 150, the result
    /// would be -30.
    /// </summary>
    public int TotalCostOrRefund => CostsSubtotal - RefundsSubtotal;

    static BillOfSale()
    {
        // The initializer sets the reference count back to one each time the pool hands out an
        // instance, including a recycled one.
        ObjectPool<BillOfSale>.Allocator = () => new BillOfSale();
        ObjectPool<BillOfSale>.Initializer = (ref BillOfSale bos) => bos._refCount = 1;
    }

    /// <summary>
    /// Private so that instances are only made by the pool's allocator, through Alloc.
    /// </summary>
    private BillOfSale()
    {
    }

    public void Clear()
    {
        this.TotalRepairsCost = 0;
        this.CrewHired = 0;
        this.CrewFired = 0;
        this.ConstructionCosts.Clear();
        this.DeconstructionRefunds.Clear();
    }

    /// <summary>
    /// A new Item is built for each call, so matching an existing line depends on both the name and
    /// the price being equal.
    /// </summary>
    public void AddConstructionCost(string itemName, int costPerItem, int count = 1)
    {
        Item item = new(itemName, costPerItem);

        int currentCostOfCount;
        // On a miss, TryGetValue leaves the count at zero, so the first call for an item stores
        // just count.
        this.ConstructionCosts.TryGetValue(item, out currentCostOfCount);
        this.ConstructionCosts[item] = currentCostOfCount + count;
    }

    public void AddDeconstructionRefund(string itemName, int refundPerItem, int count = 1)
    {
        Item item = new(itemName, refundPerItem);

        int currentRefundOfCount;
        this.DeconstructionRefunds.TryGetValue(item, out currentRefundOfCount);
        this.DeconstructionRefunds[item] = currentRefundOfCount + count;
    }

    /// <summary>
    /// Records <paramref name="count"/> units of a resource bought at <paramref name="unitCost"/>
    /// each, as a construction line under the resource's name and the unit's credits.
    /// </summary>
    public void AddResourcePurchase(ID<ResourceRules> resourceType, ShipCost unitCost, int count)
    {
        this.AddConstructionCost(resourceType.GetResourceRules().NameKey.Text, unitCost.Credits, count);
    }

    /// <summary>
    /// Removals are processed before additions, so that an addition of the same rules can use up a
    /// count raised by a removal. Swapping the order would price such an addition at full cost
    /// while the removal still got only the sale refund. The two temporary dictionaries are
    /// returned to their pool when the using blocks end.
    /// </summary>
    public void AddPhysicalShipUpdateInfo(ShipUpdateInfo sui)
    {
        if (sui == null) throw new ArgumentNullException(nameof(sui));

        using (var addedPartGroupCounts = TempDictionary<PartRules, int>.Alloc())
        using (var addedDoorGroupCounts = TempDictionary<DoorRules, int>.Alloc())
        {
            // Seeds the per-rules counts from the ship's current parts and doors. The loops below
            // move these counts up by one on removal and down by one on addition.
            sui.Ship.Parts.GetDiscounts(addedPartGroupCounts);
            sui.Ship.Doors.GetDiscounts(addedDoorGroupCounts);

            foreach (DoorInfo door in sui.DoorsToRemove)
            {
                // Holes are skipped, so they add no refund line.
                if (door.Rules.IsHole) continue;
                Door doorInstance = door.GetDoor(sui.Ship);

                // The count is keyed by the door instance's rules, while the price and name below
                // come from the DoorInfo's rules.
                int numGroupInstancesAfterRemoval =
                    addedDoorGroupCounts.AddCount(doorInstance.Rules, 1);
                // If the count after adding one is zero or less, the full cost is refunded.
                // Otherwise the mode's sale refund is used. For example, a seed of 0 becomes 1,
                // which gives the sale refund.
                int refundPerItem = numGroupInstancesAfterRemoval <= 0 ? door.Rules.Cost : sui.Ship.Sim.Mode.GetSaleRefund(
                                    door.Rules.Cost);
                this.AddDeconstructionRefund(door.Rules.NameKey.Text,
                    refundPerItem, 1);
            }

            foreach (PartInfo part in sui.PartsToRemove)
            {
                Part partInstance = part.GetPart(sui.Ship, false);
                // Parts spawned from destroyed ones give neither a refund line nor a repair cost.
                if (partInstance.SpawnedFromDestroyed)
                {
                    continue;
                }

                int numGroupInstancesAfterRemoval =
                    addedPartGroupCounts.AddCount(partInstance.Rules, 1);

                int refundPerItem = numGroupInstancesAfterRemoval <= 0 ? part.Rules.Cost : sui.Ship.Sim.Mode.GetSaleRefund(
                                    part.Rules.Cost);
                this.AddDeconstructionRefund(part.Rules.NameKey.Text,
                    refundPerItem, 1);
                // The repair cost of a removed part is still charged, added next to its refund.
                this.TotalRepairsCost += partInstance.CostToRepair;
            }

            foreach (PartInfo part in sui.PartsToAdd)
            {
                // If the count after subtracting one is still zero or more, the addition is priced
                // at the sale refund. For example, removing one part moves 0 to 1 and adding the
                // same rules moves it back to 0, so both lines use the sale refund and cancel out.
                // If it goes negative, the full cost applies.
                int numGroupInstancesAfterAdd = addedPartGroupCounts.AddCount(part.Rules, -1);

                int costPerItem = numGroupInstancesAfterAdd >= 0 ? sui.Ship.Sim.Mode.GetSaleRefund(
                                  part.Rules.Cost) : part.Rules.Cost;
                this.AddConstructionCost(part.Rules.NameKey.Text, costPerItem, 1);
            }

            foreach (DoorInfo door in sui.DoorsToAdd)
            {
                int numGroupInstancesAfterAdd = addedDoorGroupCounts.AddCount(door.Rules, -1);

                int costPerItem = numGroupInstancesAfterAdd >= 0 ? sui.Ship.Sim.Mode.GetSaleRefund(
                                  door.Rules.Cost) : door.Rules.Cost;
                this.AddConstructionCost(door.Rules.NameKey.Text, costPerItem, 1);
            }

            foreach (PartInfo part in sui.PartsToRepair)
            {
                Part partInstance = part.GetPart(sui.Ship, false);
                this.TotalRepairsCost += partInstance.CostToRepair;
            }

            // A positive value counts as hires and a negative one as fires. Subtracting a negative
            // adds its size, so -3 adds 3 to CrewFired. Zero changes neither.
            if (sui.CrewToHireOrFire > 0)
                this.CrewHired += sui.CrewToHireOrFire;
            else if (sui.CrewToHireOrFire < 0)
                this.CrewFired -= sui.CrewToHireOrFire;
        }
    }

    /// <summary>
    /// Adds each ship's physical update in enumeration order. Every ship's lines go into this one
    /// bill, so matching names and prices merge across ships.
    /// </summary>
    public void AddPhysicalShipUpdateInfo(MultiShipUpdateInfo msui)
    {
        if (msui == null) throw new ArgumentNullException(nameof(msui));

        foreach (ShipUpdateInfo sui in msui)
        {
            this.AddPhysicalShipUpdateInfo(sui);
        }
    }

    /// <summary>
    /// Blueprint changes always use full rules costs: there is no sale-refund pricing, repair cost,
    /// crew change, or hole skipping.
    /// </summary>
    public void AddBlueprintShipUpdateInfo(ShipUpdateInfo sui)
    {
        if (sui == null) throw new ArgumentNullException(nameof(sui));

        foreach (DoorInfo door in sui.BlueprintDoorsToRemove)
        {
            this.AddDeconstructionRefund(door.Rules.NameKey.Text, door.Rules.Cost, 1);
        }

        foreach (PartInfo part in sui.BlueprintPartsToRemove)
        {
            this.AddDeconstructionRefund(part.Rules.NameKey.Text, part.Rules.Cost, 1);
        }

        foreach (PartInfo part in sui.BlueprintPartsToAdd)
        {
            this.AddConstructionCost(part.Rules.NameKey.Text, part.Rules.Cost, 1);
        }

        foreach (DoorInfo door in sui.BlueprintDoorsToAdd)
        {
            this.AddConstructionCost(door.Rules.NameKey.Text, door.Rules.Cost, 1);
        }
    }

    public void AddBlueprintShipUpdateInfo(MultiShipUpdateInfo msui)
    {
        if (msui == null) throw new ArgumentNullException(nameof(msui));

        foreach (ShipUpdateInfo sui in msui)
        {
            this.AddBlueprintShipUpdateInfo(sui);
        }
    }

    /// <summary>
    /// The pooled builder is released when the method returns, so the string is taken from it
    /// before that. Each section appears only when its amount or line count is above zero.
    /// </summary>
    public override string ToString()
    {
        using TempStringBuilder tempBuilder = TempStringBuilder.Alloc();
        StringBuilder txtBuilder = (StringBuilder)tempBuilder;

        if (TotalRepairsCost > 0)
        {
            // Repairs use the XML cost formatting, while the item lines below use the money
            // formatting.
            txtBuilder.Append(
                Strings.FormatText("BillOfSale/RepairsFmt", TotalRepairsCost.ToXmlCostString()) +
                "\n\n");
        }

        if (ConstructionCosts.Count > 0)
        {
            txtBuilder.AppendLine(Strings.GetText("BillOfSale/ConstructionExpenses"));
            foreach ((Item item, int count) in ConstructionCosts)
            {
                int totalCost = item.MoneyPerItem * count;
                txtBuilder.AppendLine(Strings.FormatText(
                    "BillOfSale/ItemCostFmt", count, item.Name.EscapeForXml(), item.MoneyPerItem.ToMoneyString(),
                    totalCost.ToMoneyString()));
            }

            txtBuilder.AppendLine();
        }

        if (DeconstructionRefunds.Count > 0)
        {
            txtBuilder.AppendLine(Strings.GetText("BillOfSale/DeconstructionRefunds"));
            foreach ((Item item, int count) in DeconstructionRefunds)
            {
                int totalRefund = item.MoneyPerItem * count;
                txtBuilder.AppendLine(Strings.FormatText(
                    "BillOfSale/ItemRefundFmt", count, item.Name.EscapeForXml(),
                    item.MoneyPerItem.ToMoneyString(), totalRefund.ToMoneyString()));
            }

            txtBuilder.AppendLine();
        }

        if (CrewHired > 0)
        {
            int cost = CrewHired * GameApp.Rules.Crew.CostPerCrew;
            txtBuilder.Append(Strings.FormatText("BillOfSale/HireCrewFmt", CrewHired,
                                  GameApp.Rules.Crew.CostPerCrew.ToMoneyString(), cost.ToMoneyString()) +
                              "\n\n");
        }

        if (CrewFired > 0)
        {
            int refund = CrewFired * GameApp.Rules.Crew.RefundPerCrewman;
            txtBuilder.Append(Strings.FormatText("BillOfSale/FireCrewFmt",
                                  CrewFired, GameApp.Rules.Crew.RefundPerCrewman.ToMoneyString(),
                                  refund.ToMoneyString()) +
                              "\n\n");
        }

        int costs = this.CostsSubtotal;
        int refunds = this.RefundsSubtotal;
        int totalCostOrRefund = this.TotalCostOrRefund;

        // Both subtotals are shown only when there are both charges and refunds. With only one
        // kind, the final total already says it.
        if (costs > 0 && refunds > 0)
        {
            txtBuilder.AppendLine(Strings.FormatText(
                "BillOfSale/ExpensesSubtotalFmt", costs.ToMoneyString()));
            txtBuilder.Append(Strings.FormatText(
                "BillOfSale/RefundsSubtotalFmt", refunds.ToMoneyString()) + "\n\n");
        }

        // A net of exactly zero is shown as a total cost of zero. A negative net is negated so the
        // refund reads as a positive amount.
        if (totalCostOrRefund >= 0)
        {
            txtBuilder.Append(Strings.FormatText(
                "BillOfSale/TotalCostFmt", totalCostOrRefund.ToMoneyString()));
        }
        else
        {
            txtBuilder.Append(Strings.FormatText(
                "BillOfSale/TotalRefundFmt", (-totalCostOrRefund).ToMoneyString()));
        }

        return txtBuilder.ToString();
    }

    public static BillOfSale Alloc()
    {
        BillOfSale bos = ObjectPool<BillOfSale>.Alloc();

        return bos;
    }

    #region Destruction
    /// <summary>
    /// Clearing before recycling means the next Alloc returns an empty bill.
    /// </summary>
    protected override void Destroy()
    {
        this.Clear();
        ObjectPool<BillOfSale>.Recycle(this);
    }
    #endregion

    /// <summary>
    /// A line key: a display name and the money per unit.
    /// </summary>
    public struct Item : IEquatable<Item>, IComparable<Item>
    {
        public string Name { get; set; }
        public int MoneyPerItem { get; set; }

        public Item(string name, int moneyPerItem)
        {
            this.Name = name;
            this.MoneyPerItem = moneyPerItem;
        }

        #region IEquatable<Item> implementation
        public readonly bool Equals(Item other)
        {
            // Names are compared ordinally, so a null name only equals another null name.
            return string.Equals(this.Name, other.Name) && this.MoneyPerItem == other.MoneyPerItem;
        }

        public override readonly bool Equals(object obj)
        {
            return obj is Item other && Equals(other);
        }

        public override readonly int GetHashCode()
        {
            unchecked
            {
                // A null name hashes as 0. The unchecked block lets the multiply wrap instead of
                // throwing.
                return ((this.Name?.GetHashCode() ?? 0) * 397) ^ this.MoneyPerItem;
            }
        }

        public readonly int CompareTo(Item other)
        {
            // Names are ordered by the current culture first, with price as the tie-breaker. The
            // sorted dictionaries and the text listing follow this order.
            int strCompareResult = string.Compare(this.Name, other.Name, StringComparison.CurrentCulture);
            return strCompareResult != 0 ? strCompareResult : this.MoneyPerItem.CompareTo(other.MoneyPerItem);
        }

        public static bool operator ==(Item item1, Item item2)
        {
            return item1.Equals(item2);
        }

        public static bool operator !=(Item item1, Item item2)
        {
            return !item1.Equals(item2);
        }
        #endregion
    }
}
