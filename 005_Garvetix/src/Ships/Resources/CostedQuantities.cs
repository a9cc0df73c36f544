using System;
using System.Collections;
using System.Collections.Generic;
using Halfling.Pooling;

namespace Garvetix.Ships.Resources
{
	/// <summary>
	/// Quantities of one resource, each with the price per unit it was (or can be) bought at, in
	/// the order they were added. Buying takes them in that order; refunds and removals undo the
	/// last added first. Pooled: Alloc hands one out and Dispose returns it.
	/// </summary>
	public sealed class CostedQuantities : IReadOnlyCostedQuantities, IDisposable
	{
		static CostedQuantities()
		{
			ObjectPool<CostedQuantities>.Allocator = () => new CostedQuantities();
			ObjectPool<CostedQuantities>.Deinitializer = obj => obj._quantities.Clear();
		}

		readonly List<CostedQuantity> _quantities = new List<CostedQuantity>();

		CostedQuantities()
		{
		}

		public static CostedQuantities Alloc()
		{
			return ObjectPool<CostedQuantities>.Alloc();
		}

		public void Dispose()
		{
			ObjectPool<CostedQuantities>.Recycle(this);
		}

		public CostedQuantity this[int index] => _quantities[index];

		public int Count => _quantities.Count;

		/// <summary>
		/// Adds <paramref name="quantity"/> units at <paramref name="pricePerUnit"/>; units at the
		/// price of the last entry join it. Nothing is added for a quantity of zero or less.
		/// </summary>
		public void Add(int quantity, int pricePerUnit)
		{
			if (quantity <= 0)
				return;
			int last = _quantities.Count - 1;
			if (last >= 0 && _quantities[last].PricePerUnit == pricePerUnit)
			{
				_quantities[last] = new CostedQuantity(_quantities[last].Quantity + quantity, pricePerUnit);
			}
			else
			{
				_quantities.Add(new CostedQuantity(quantity, pricePerUnit));
			}
		}

		/// <summary>Adds every entry of <paramref name="other"/>, in its order.</summary>
		public void Add(IReadOnlyCostedQuantities other)
		{
			foreach (var (quantity, pricePerUnit) in other)
				Add(quantity, pricePerUnit);
		}

		/// <summary>
		/// Removes up to <paramref name="quantity"/> units, the last added first, and returns the
		/// quantity and value removed (the same value <see cref="GetTotalRefund"/> gives).
		/// </summary>
		public CostedQuantityTotal RemoveQuantity(int quantity)
		{
			var removed = default(CostedQuantityTotal);
			for (int i = _quantities.Count - 1; quantity > 0 && i >= 0; i--)
			{
				var (available, price) = _quantities[i];
				int taken = Math.Min(quantity, available);
				removed += new CostedQuantity(taken, price);
				quantity -= taken;
				if (taken == available)
					_quantities.RemoveAt(i);
				else
					_quantities[i] = new CostedQuantity(available - taken, price);
			}
			return removed;
		}

		public CostedQuantityTotal GetTotals() => CostedQuantityTotal.From(_quantities);

		public int GetTotalValue() => GetTotals().TotalValue;

		public int GetTotalQuantity() => GetTotals().Quantity;

		/// <summary>
		/// What buying <paramref name="quantity"/> units costs, taking the entries in order; units
		/// beyond the total cost nothing here.
		/// </summary>
		public int GetTotalCost(int quantity)
		{
			int cost = 0;
			for (int i = 0; quantity > 0 && i < _quantities.Count; i++)
			{
				var (available, price) = _quantities[i];
				int taken = Math.Min(quantity, available);
				cost += taken * price;
				quantity -= taken;
			}
			return cost;
		}

		/// <summary>
		/// What giving back <paramref name="quantity"/> units returns: the last added units first,
		/// each at the price it was added at.
		/// </summary>
		public int GetTotalRefund(int quantity)
		{
			int refund = 0;
			for (int i = _quantities.Count - 1; quantity > 0 && i >= 0; i--)
			{
				var (available, price) = _quantities[i];
				int taken = Math.Min(quantity, available);
				refund += taken * price;
				quantity -= taken;
			}
			return refund;
		}

		public IEnumerator<CostedQuantity> GetEnumerator() => _quantities.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
