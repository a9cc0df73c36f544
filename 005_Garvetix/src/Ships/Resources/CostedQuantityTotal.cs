/*
 * Holds a pair of running sums, a quantity and the total value of that quantity, gathered from
 * CostedQuantity entries or from other totals. Callers build it with From, combine totals with the
 * + and - operators, and unpack it with Deconstruct. default is the empty total (0, 0), which the
 * removal methods elsewhere return when nothing was found.
 */
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Serialization;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Halfling.Serialization.Generic;
using Garvetix.Resources;

namespace Garvetix.Ships.Resources;

public struct CostedQuantityTotal
{
    public int Quantity;

    public int TotalValue;

    public CostedQuantityTotal(int quantity, int totalValue)
    {
        Quantity = quantity;
        TotalValue = totalValue;
    }

    public static CostedQuantityTotal From(CostedQuantity costedQuantity)
    {
        return new(costedQuantity.Quantity, costedQuantity.TotalValue);
    }

    /// <summary>
    /// Starts from (0, 0) and adds both fields of each entry, so an empty sequence yields default.
    /// </summary>
    public static CostedQuantityTotal From(IEnumerable<CostedQuantity> costedQuantities)
    {
        var result = default(CostedQuantityTotal);

        foreach (var costedQuantity in costedQuantities)
        {
            result.Quantity += costedQuantity.Quantity;
            result.TotalValue += costedQuantity.TotalValue;
        }

        return result;
    }

    /// <summary>
    /// Lets callers unpack a total directly, as in var (q, v) = total.
    /// </summary>
    public void Deconstruct(out int totalQuantity, out int totalValue)
    {
        totalQuantity = Quantity;
        totalValue = TotalValue;
    }

    /// <summary>
    /// Adds field by field: (3, 30) + (2, 24) gives (5, 54). The subtraction operators work the
    /// same way, so a result can go negative.
    /// </summary>
    public static CostedQuantityTotal operator +(CostedQuantityTotal a, CostedQuantityTotal b)
    {
        return new(a.Quantity + b.Quantity, a.TotalValue + b.TotalValue);
    }

    public static CostedQuantityTotal operator -(CostedQuantityTotal a, CostedQuantityTotal b)
    {
        return new(a.Quantity - b.Quantity, a.TotalValue - b.TotalValue);
    }

    public static CostedQuantityTotal operator +(CostedQuantityTotal a, CostedQuantity b)
    {
        return new(a.Quantity + b.Quantity, a.TotalValue + b.TotalValue);
    }

    public static CostedQuantityTotal operator -(CostedQuantityTotal a, CostedQuantity b)
    {
        return new(a.Quantity - b.Quantity, a.TotalValue - b.TotalValue);
    }
}
