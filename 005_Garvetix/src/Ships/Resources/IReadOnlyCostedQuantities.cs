/*
 * Read-only indexed list of costed quantities, with totals for value and quantity, and the cost or
 * refund of a given quantity.
 */
using System.Collections.Generic;

namespace Garvetix.Ships.Resources
{
	public interface IReadOnlyCostedQuantities : IEnumerable<CostedQuantity>
	{
		CostedQuantity this[int index] { get; }

		int Count { get; }

		CostedQuantityTotal GetTotals();
		int GetTotalValue();
		int GetTotalCost(int quantity);
		int GetTotalRefund(int quantity);
		int GetTotalQuantity();
	}
}
