using System;
using System.Collections;
using System.Collections.Generic;

using Halfling.Collections;

namespace Halfling.Random
{
	/// <summary>
	/// A bag of objects, each with a float weight; a random pick takes each object with a chance
	/// proportional to its weight. Objects with a weight of zero or less are never picked.
	/// </summary>
	public class FloatRouletteWheel<T> : IEnumerable<WeightedObject<T, float>>
	{
		readonly List<WeightedObject<T, float>> _items = new();

		public int Count => this._items.Count;

		/// <summary>
		/// The sum of the positive weights.
		/// </summary>
		public float TotalWeight
		{
			get
			{
				float total = 0;
				foreach (var item in this._items)
					if (item.Weight > 0) total += item.Weight;
				return total;
			}
		}

		public void Add(T obj, float weight)
		{
			this._items.Add(new WeightedObject<T, float>(obj, weight));
		}

		public void Add(WeightedObject<T, float> item)
		{
			this._items.Add(item);
		}

		public bool Remove(WeightedObject<T, float> item) => this._items.Remove(item);

		public void Clear()
		{
			this._items.Clear();
		}

		/// <summary>
		/// A random entry, by weight. Throws when the wheel holds no positive weight.
		/// </summary>
		public WeightedObject<T, float> PickRandom(Rand rand) => this._items[this.PickIndex(rand)];

		/// <summary>
		/// Picks an entry as PickRandom does and takes it off the wheel.
		/// </summary>
		public WeightedObject<T, float> RemoveRandom(Rand rand)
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
			var ball = rand.Single() * total;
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

		public IEnumerator<WeightedObject<T, float>> GetEnumerator() => this._items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
	}
}
