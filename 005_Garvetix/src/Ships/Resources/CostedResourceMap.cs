/*
 * For each resource type, keeps a CostedQuantities collection of quantity and price entries. A
 * collection is created the first time a type is added, and it is removed from the map and
 * disposed once a removal leaves it empty. Count therefore counts only types that still hold
 * entries. Every removal path returns what it took as a CostedQuantityTotal. Dispose just calls
 * Clear, which disposes each collection and then empties the dictionary.
 */
using Garvetix.Resources;
using Halfling.Serialization;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;

namespace Garvetix.Ships.Resources;

internal class CostedResourceMap
    : IReadOnlyCostedResourceMap, IDisposable
{
    [Serialize(Alias = "")]
    private readonly Dictionary<ID<ResourceRules>, CostedQuantities> _resources = new();

    public int Count => _resources.Count;

    /// <summary>
    /// Uses the Dictionary indexer, so a type with no entries throws KeyNotFoundException instead
    /// of returning an empty view.
    /// </summary>
    public IReadOnlyCostedQuantities GetResources(ID<ResourceRules> resourceType)
    {
        return _resources[resourceType];
    }

    public bool TryGetResources(ID<ResourceRules> resourceType, [MaybeNullWhen(false)] out IReadOnlyCostedQuantities resources)
    {
        if (_resources.TryGetValue(resourceType, out var costedQuantities))
        {
            resources = costedQuantities;
            return true;
        }

        resources = null;
        return false;
    }

    /// <summary>
    /// Sums only the quantity half of each entry and ignores prices. A type that is not present
    /// gives 0.
    /// </summary>
    public int GetTotalQuantity(ID<ResourceRules> resourceType)
    {
        if (!_resources.TryGetValue(resourceType, out var costedQuantities))
        {
            return 0;
        }

        var total = 0;

        foreach (var (quantity, _) in costedQuantities)
        {
            total += quantity;
        }

        return total;
    }

    /// <summary>
    /// Totals the value across every type, relying on each collection's own GetTotalValue.
    /// </summary>
    public int GetTotalValue()
    {
        var total = 0;

        foreach (var resources in _resources.Values)
        {
            total += resources.GetTotalValue();
        }

        return total;
    }

    public void AddResources(ID<ResourceRules> resourceType, int quantity, int price)
    {
        if (!_resources.TryGetValue(resourceType, out var resources))
        {
            _resources.Add(resourceType, resources = CostedQuantities.Alloc());
        }

        resources.Add(quantity, price);
    }

    /// <summary>
    /// RemoveQuantity decides how much is taken and what it was worth. A type that is not present
    /// gives (0, 0). A collection left empty is dropped and disposed, which keeps Count limited to
    /// non-empty types.
    /// </summary>
    public CostedQuantityTotal RemoveResources(ID<ResourceRules> resourceType, int quantity)
    {
        if (!_resources.TryGetValue(resourceType, out var resources))
        {
            return default;
        }

        var result = resources.RemoveQuantity(quantity);

        if (resources.Count == 0)
        {
            _resources.Remove(resourceType);
            resources.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Takes the type out of the map first, then reads its totals, and only then disposes the
    /// collection.
    /// </summary>
    public CostedQuantityTotal RemoveResources(ID<ResourceRules> resourceType)
    {
        if (!_resources.Remove(resourceType, out var resources))
        {
            return default;
        }

        var result = resources.GetTotals();
        resources.Dispose();
        return result;
    }

    public void Clear()
    {
        foreach (var resources in _resources.Values)
        {
            resources.Dispose();
        }

        _resources.Clear();
    }

    #region IEnumerable

    /// <summary>
    /// Yields each type together with its collection, seen through the read-only interface, so
    /// callers cannot change the entries.
    /// </summary>
    public IEnumerator<(ID<ResourceRules> resourceType, IReadOnlyCostedQuantities resources)> GetEnumerator()
    {
        foreach (var (resourceType, resources) in _resources)
        {
            yield return (resourceType, resources);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    #endregion IEnumerable

    #region IDisposable

    public void Dispose()
    {
        Clear();
    }

    #endregion IDisposable
}
