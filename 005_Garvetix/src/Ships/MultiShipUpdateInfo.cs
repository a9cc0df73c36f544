/*
 * Groups one ship update description per ship and passes apply, reverse, cost and modification
 * queries to each of them. The group is pooled and reference-counted, like its entries: entries
 * are created on first request for a ship, kept across Clear, and released only in Destroy.
 * Reverse builds a separate pooled group that the caller then owns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Pooling;

namespace Garvetix.Ships;

internal class MultiShipUpdateInfo : ReferenceCounted, IEnumerable<ShipUpdateInfo>
{
    /// <summary>
    /// Each entry is made by GetShipUpdateInfo and released in Destroy. Enumeration, Apply and the
    /// totals follow this dictionary's order.
    /// </summary>
    private readonly Dictionary<Ship, ShipUpdateInfo> _updateInfos = new Dictionary<Ship, ShipUpdateInfo>();

    /// <summary>
    /// These queries are all false when no ship has an entry, because Any of an empty set is false.
    /// </summary>
    public bool HasPhysicalModifications => this._updateInfos.Values.Any(sui => sui.HasPhysicalModifications);
    public bool HasCrewModifications => this._updateInfos.Values.Any(sui => sui.HasCrewModifications);
    public bool HasBlueprintModifications => this._updateInfos.Values.Any(sui => sui.HasBlueprintModifications);
    public bool HasModifications => this._updateInfos.Values.Any(sui => sui.HasModifications);
    public bool HasBlueprintAdditions => this._updateInfos.Values.Any(sui => sui.HasBlueprintAdditions);

    static MultiShipUpdateInfo()
    {
        ObjectPool<MultiShipUpdateInfo>.Allocator = () => new MultiShipUpdateInfo();
        ObjectPool<MultiShipUpdateInfo>.Initializer = (ref MultiShipUpdateInfo sui) => sui._refCount = 1;
    }

    private MultiShipUpdateInfo()
    {
    }

    /// <summary>
    /// Repeated calls for the same ship return the same entry, so changes collected through it
    /// build up in one place.
    /// </summary>
    public ShipUpdateInfo GetShipUpdateInfo(Ship ship)
    {
        if (ship is null) throw new ArgumentNullException(nameof(ship));

        if (!this._updateInfos.TryGetValue(ship, out ShipUpdateInfo sui))
            this._updateInfos.Add(ship, sui = ShipUpdateInfo.Alloc(ship));

        return sui;
    }

    /// <summary>
    /// Empties each entry but keeps it and its reference, so a later GetShipUpdateInfo returns the
    /// same object.
    /// </summary>
    public void Clear()
    {
        foreach (ShipUpdateInfo sui in this._updateInfos.Values)
        {
            sui.Clear();
        }
    }

    /// <summary>
    /// The returned group starts with a reference count of one and belongs to the caller, who must
    /// release it. Its entries are the objects returned by each entry's Reverse.
    /// </summary>
    public MultiShipUpdateInfo Reverse()
    {
        MultiShipUpdateInfo reversedMsui = MultiShipUpdateInfo.Alloc();
        foreach ((Ship ship, ShipUpdateInfo sui) in this._updateInfos)
        {
            reversedMsui._updateInfos.Add(ship, sui.Reverse());
        }

        return reversedMsui;
    }

    /// <summary>
    /// Applies every ship's entry in dictionary order, passing destroyBlocking through unchanged.
    /// </summary>
    public void Apply(bool destroyBlocking = false)
    {
        foreach (ShipUpdateInfo sui in this._updateInfos.Values)
        {
            sui.Apply(destroyBlocking);
        }
    }

    /// <summary>
    /// The sum of every entry's physical cost. It is zero when there are no entries.
    /// </summary>
    public int GetTotalPhysicalCost()
    {
        int total = 0;
        foreach (ShipUpdateInfo sui in this._updateInfos.Values)
        {
            total += sui.GetTotalPhysicalCost();
        }

        return total;
    }

    public int GetTotalBlueprintCost()
    {
        int total = 0;
        foreach (ShipUpdateInfo sui in this._updateInfos.Values)
        {
            total += sui.GetTotalBlueprintCost();
        }

        return total;
    }

    public IEnumerator<ShipUpdateInfo> GetEnumerator() => this._updateInfos.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    public static MultiShipUpdateInfo Alloc()
    {
        MultiShipUpdateInfo sui = ObjectPool<MultiShipUpdateInfo>.Alloc();

        return sui;
    }

    #region Destruction
    /// <summary>
    /// Releases this group's reference to each entry before forgetting them, so a recycled group
    /// starts with no ships.
    /// </summary>
    protected override void Destroy()
    {
        foreach (ShipUpdateInfo sui in _updateInfos.Values)
        {
            sui.Release();
        }

        this._updateInfos.Clear();
    }
    #endregion
}
