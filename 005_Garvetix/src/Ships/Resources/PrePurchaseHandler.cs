/*
 * Tracks resources bought in advance, grouped per buying ship into a CostedResourceMap of
 * quantities and prices. Adding and removing keep a buyer listed only while its map is non-empty,
 * and emptied maps are disposed. Adding, removing a quantity and removing a whole buyer raise
 * PrePurchasesChanged with a quantity delta and a money delta. Queries expose the maps only
 * through read-only views. WriteTo and ReadFrom move the whole dictionary through the generic
 * serializer.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Collections;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Ships.Resources;

internal class PrePurchaseHandler
    : IDisposable
{
    private readonly Dictionary<Ship, CostedResourceMap> _prePurchases = new();

    public event EventHandler<PrePurchaseEventArgs>? PrePurchasesChanged;

    public bool HasPendingPrePurchasedResources => _prePurchases.Count > 0;

    public IEnumerable<Ship> Buyers => _prePurchases.Keys;

    public void WriteTo(GenericSerialWriter writer)
    {
        writer.Write(_prePurchases);
    }

    public void ReadFrom(GenericSerialReader reader)
    {
        // Adds the entries that were read to whatever is already held, instead of replacing it.
        _prePurchases.AddRange(reader.Read<Dictionary<Ship, CostedResourceMap>>());
    }

    /// <summary>
    /// Flattens across buyers, so one resource type appears once for each buyer holding it.
    /// </summary>
    public IEnumerable<(ID<ResourceRules> Type, IReadOnlyCostedQuantities Resources)> GetAllPrePurchases()
    {
        foreach (var (buyer, buyerPurchases) in _prePurchases)
        {
            foreach (var (resourceType, quantities) in buyerPurchases)
            {
                yield return (resourceType, quantities);
            }
        }
    }

    public IEnumerable<(Ship Buyer, IReadOnlyCostedResourceMap Purchases)> GetPrePurchases()
    {
        foreach (var (buyer, buyerPurchases) in _prePurchases)
        {
            yield return (buyer, buyerPurchases);
        }
    }

    /// <summary>
    /// An unknown buyer gives an empty sequence instead of throwing. Otherwise the buyer's map
    /// itself is returned as the sequence.
    /// </summary>
    public IEnumerable<(ID<ResourceRules> Type, IReadOnlyCostedQuantities Resources)> GetPrePurchases(Ship buyer)
    {
        if (!_prePurchases.TryGetValue(buyer, out var costedResourceMap))
        {
            return Enumerable.Empty<(ID<ResourceRules>, IReadOnlyCostedQuantities)>();
        }

        return costedResourceMap;
    }

    /// <summary>
    /// Throws when the buyer is absent, through the dictionary indexer, and when the type is
    /// absent, through GetResources.
    /// </summary>
    public IReadOnlyCostedQuantities GetPrePurchases(Ship buyer, ID<ResourceRules> resourceType)
    {
        return _prePurchases[buyer].GetResources(resourceType);
    }

    public bool TryGetPrePurchases(Ship buyer, [MaybeNullWhen(false)] out IReadOnlyCostedResourceMap buyerPurchases)
    {
        var result = _prePurchases.TryGetValue(buyer, out var buyerPurchasesConcrete);
        buyerPurchases = buyerPurchasesConcrete;

        return result;
    }

    public bool TryGetPrePurchases(Ship buyer, ID<ResourceRules> resourceType, [MaybeNullWhen(false)] out IReadOnlyCostedQuantities purchases)
    {
        // Set first so that purchases is null when the buyer lookup fails and the &&
        // short-circuits.
        purchases = null;

        return _prePurchases.TryGetValue(buyer, out var buyerPurchases)
               && buyerPurchases.TryGetResources(resourceType, out purchases);
    }

    public int GetPrePurchasedQuantity(Ship buyer, ID<ResourceRules> resourceType)
    {
        if (!_prePurchases.TryGetValue(buyer, out var buyerPurchases))
        {
            return 0;
        }

        return buyerPurchases.GetTotalQuantity(resourceType);
    }

    /// <summary>
    /// A null buyer or a negative quantity throws. A quantity of zero returns without storing
    /// anything or raising an event.
    /// </summary>
    public void AddPrePurchase(Ship buyer, ID<ResourceRules> resourceType, int quantity, int price)
    {
        if (buyer is null)
        {
            throw new ArgumentNullException(nameof(buyer));
        }

        if (quantity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }

        if (quantity == 0)
        {
            return;
        }

        if (!_prePurchases.TryGetValue(buyer, out var buyerPurchases))
        {
            _prePurchases.Add(buyer, buyerPurchases = new());
        }

        buyerPurchases.AddResources(resourceType, quantity, price);
        // Money goes out when buying: 3 units at price 10 raise QuantityDelta 3 and MoneyDelta
        // -30.
        PrePurchasesChanged?.Invoke(this, new(resourceType, quantity, -quantity * price));
    }

    public CostedQuantityTotal RemovePrePurchases(Ship buyer, ID<ResourceRules> resourceType, int quantity)
    {
        ArgumentNullException.ThrowIfNull(buyer);

        if (quantity == 0)
        {
            return default;
        }

        if (!_prePurchases.TryGetValue(buyer, out var buyerPurchases))
        {
            return default;
        }

        var result = buyerPurchases.RemoveResources(resourceType, quantity);

        // Drops a buyer whose map has become empty, so HasPendingPrePurchasedResources and Buyers
        // cover only buyers that still hold something.
        if (buyerPurchases.Count == 0)
        {
            _prePurchases.Remove(buyer);
            buyerPurchases.Dispose();
        }

        // Raised with the amount actually removed, with its value returned as money. When the
        // buyer held none of that type, both deltas are 0.
        PrePurchasesChanged?.Invoke(this, new(resourceType, -result.Quantity, result.TotalValue));

        return result;
    }

    public CostedQuantityTotal RemovePrePurchases(Ship buyer, ID<ResourceRules> resourceType)
    {
        ArgumentNullException.ThrowIfNull(buyer);

        if (!_prePurchases.TryGetValue(buyer, out var buyerPurchases))
        {
            return default;
        }

        // Unlike the other removals, this overload raises no PrePurchasesChanged.
        var result = buyerPurchases.RemoveResources(resourceType);

        if (buyerPurchases.Count == 0)
        {
            _prePurchases.Remove(buyer);
            buyerPurchases.Dispose();
        }

        return result;
    }

    public CostedQuantityTotal RemovePrePurchases(Ship buyer)
    {
        ArgumentNullException.ThrowIfNull(buyer);

        // The buyer leaves the dictionary first. Its map stays intact for the loop below until it
        // is disposed.
        if (!_prePurchases.Remove(buyer, out var buyerPurchases))
        {
            return default;
        }

        var result = default(CostedQuantityTotal);

        foreach (var (resourceType, quantities) in buyerPurchases)
        {
            var quantityTotal = quantities.GetTotals();
            result += quantityTotal;
            // Raises one event per resource type, each returning that type's total value.
            PrePurchasesChanged?.Invoke(this, new(resourceType, -quantityTotal.Quantity, quantityTotal.TotalValue));
        }

        buyerPurchases.Dispose();

        return result;
    }

    /// <summary>
    /// Disposes every map, then empties the dictionary, without raising any events.
    /// </summary>
    public void ClearPrePurchases()
    {
        foreach (var buyerPurchases in _prePurchases.Values)
        {
            buyerPurchases.Dispose();
        }

        _prePurchases.Clear();
    }

    #region IDisposable

    public void Dispose()
    {
        ClearPrePurchases();
    }

    #endregion IDisposable
}

/// <summary>
/// Event payload. MoneyDelta is -quantity * price when adding, and the removed total value when
/// removing.
/// </summary>
internal class PrePurchaseEventArgs
{
    public ID<ResourceRules> ResourceType;

    public int QuantityDelta;
    public int MoneyDelta;

    public PrePurchaseEventArgs(ID<ResourceRules> resourceType, int quantityDelta, int moneyDelta)
    {
        ResourceType = resourceType;

        QuantityDelta = quantityDelta;
        MoneyDelta = moneyDelta;
    }
}
