using System;
using System.Collections;
using System.Collections.Generic;

using Halfling.Collections;

namespace Halfling.Random
{
	/// <summary>
	/// A bag of objects, each with a whole-number weight; a random pick takes each object with a chance
	/// proportional to its weight. Objects with a weight of zero or less are never picked.
	/// </summary>
	public class IntRouletteWheel<T> : IEnumerable<WeightedObject<T, int>>
	{
		readonly List<WeightedObject<T, int>> _items = new();

		public int Count => this._items.Count;

		/// <summary>
		/// The sum of the positive weights.
		/// </summary>
		public int TotalWeight
		{
			get
			{
				int total = 0;
				foreach (var item in this._items)
					if (item.Weight > 0) total += item.Weight;
				return total;
			}
		}

		public void Add(T obj, int weight)
		{
			this._items.Add(new WeightedObject<T, int>(obj, weight));
		}

		public void Add(WeightedObject<T, int> item)
		{
			this._items.Add(item);
		}

		public bool Remove(WeightedObject<T, int> item) => this._items.Remove(item);

		public void Clear()
		{
			this._items.Clear();
		}

		/// <summary>
		/// A random entry, by weight. Throws when the wheel holds no positive weight.
		/// </summary>
		public WeightedObject<T, int> PickRandom(Rand rand) => this._items[this.PickIndex(rand)];

		/// <summary>
		/// Picks an entry as PickRandom does and takes it off the wheel.
		/// </summary>
		public WeightedObject<T, int> RemoveRandom(Rand rand)
		{
			var i = this.PickIndex(rand);
			var item = this._items[i];
			this._items.RemoveAt(i);
			return item;
		}

		int PickIndex(Rand rand)
		{
			var total = this.TotalWeight;
			if (total <= 0)
				throw new InvalidOperationException("The roulette wheel holds no positive weight.");
			var ball = rand.Int32(0, total - 1);
			for (int i = 0; i < this._items.Count; i++)
			{
				var weight = this._items[i].Weight;
				if (weight <= 0) continue;
				if (ball < weight) return i;
				ball -= weight;
			}
			// Float rounding can leave the ball just past the last weight; it lands on the last
			// entry that can be picked.
			for (int i = this._items.Count - 1; i >= 0; i--)
				if (this._items[i].Weight > 0) return i;
			throw new InvalidOperationException("The roulette wheel holds no positive weight.");
		}

		public IEnumerator<WeightedObject<T, int>> GetEnumerator() => this._items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
	}
}
