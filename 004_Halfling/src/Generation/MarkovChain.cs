/*
 * Counts which value follows each run of Order preceding values in learned sequences, and samples
 * a next value from those counts. Learn slides a window over a sequence, pads positions before its
 * start with default(T), and records default(T) after the last item, so default serves as both
 * start padding and end marker. The windows are SubChain keys in a dictionary of follower counts,
 * which GetNextValue looks up for the last Order values of a partial sequence. Order and the
 * counts are written and read back under matching path names, so renaming one side breaks the
 * round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.Generation
{
	public partial class MarkovChain<T> : IGenericSerializable
	{
		public MarkovChain(int order)
		{
			if (order <= 0)
				throw new ArgumentOutOfRangeException(nameof(order));

			Order = order;
			_frequencies = new Dictionary<SubChain, Dictionary<T, int>>();
		}

		[GenericConstructor]
		private MarkovChain(GenericSerialReader reader)
		{
			Order = reader.ReadFromPath<int>(nameof(Order));
			_frequencies = reader.ReadFromPath<Dictionary<SubChain, Dictionary<T, int>>>("Frequencies");
		}

		public void Learn(IReadOnlyList<T> word)
		{
			if (word == null)
				throw new ArgumentNullException(nameof(word));

			int len = word.Count;
			for (int i = 0;i < len; i++)
			{
				var prev = new SubChain(word, i - Order, Order);
				var next = word[i];
				AddOneCount(prev, next);
			}
			// With T = char, Order 2 and "ab", the loop records [\0,\0]→a and [\0,a]→b, and this
			// line records [a,b]→\0 as the end marker.
			AddOneCount(new SubChain(word, len-Order, Order), default);
		}
		public void Learn(IList<T> word)
		{
			Learn((IReadOnlyList<T>)new System.Collections.ObjectModel.ReadOnlyCollection<T>(word));
		}

		public T GetNextValue(IReadOnlyList<T> wordSoFar, Rand rand)
		{
			if (wordSoFar == null)
				throw new ArgumentNullException(nameof(wordSoFar));
			if (rand == null)
				throw new ArgumentNullException(nameof(rand));
			var key = new SubChain(wordSoFar, wordSoFar.Count - Order, Order);
			// The dictionary indexer throws KeyNotFoundException when this context was never
			// learned, for example a prefix that no learned word contained.
			var values = _frequencies[key];
			int totalCount = values.Values.Sum();
			// Walks the entries, drawing each time against the count still left: for a:2, b:1 the
			// first draw takes a when it falls below 2, otherwise the total drops to 1 and b is
			// tried next.
			foreach (var (val, count) in values)
			{
				int index = rand.Int32(0, totalCount - 1);
				if (index < count)
					return val;
				totalCount -= count;
			}
			throw new Exception("Internal error.");
		}
		public T GetNextValue(IList<T> wordSoFar, Rand rand)
		{
			return GetNextValue((IReadOnlyList<T>)new System.Collections.ObjectModel.ReadOnlyCollection<T>(wordSoFar), rand);
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
			writer.WriteToPath(nameof(Order), Order);
			writer.WriteToPath("Frequencies", _frequencies);
		}

		private void AddOneCount(SubChain prev, T next)
		{
			if (!_frequencies.TryGetValue(prev, out var wordCounts))
				_frequencies.Add(prev, wordCounts = new Dictionary<T, int>());
			if (wordCounts.TryGetValue(next, out var count))
				wordCounts[next] = count + 1;
			else
				wordCounts[next] = 1;
		}

		readonly partial struct SubChain : IGenericSerializable
		{
			public SubChain(IReadOnlyList<T> word, int start, int count)
			{
				_values = new T[count];
				// The hash is built once from the padded values, with null counting as 0, so that
				// GetHashCode agrees with the element-wise Equals below.
				_hash = 17;
				for (int i = 0;i < count; i++)
				{
					var index = i + start;
					// Positions before the start of the word or past its end become default(T).
					var val = index < 0 || index >= word.Count ? default(T) : word[index];
					_values[i] = val;
					int itemHash = val?.GetHashCode() ?? 0;
					_hash = _hash * 23 + itemHash;
				}
			}

			public bool Equals(SubChain other)
			{
				if (other._values == _values)
					return true;
				if (other._values.Length != _values.Length)
					return false;

				for (int i = 0;i < _values.Length; i++)
				{
					if (!EqualityComparer<T>.Default.Equals(other._values[i], _values[i]))
						return false;
				}
				return true;
			}

			public override bool Equals(object obj)
			{
				if (obj is SubChain other)
					return Equals(other);
				return false;
			}

			public override int GetHashCode()
			{
				return _hash;
			}

			public override string ToString()
			{
				var sb = new StringBuilder();
				foreach (var ch in _values)
				{
					if (sb.Length > 0)
						sb.Append(',');
					sb.Append(ch);
				}
				return sb.ToString();
			}

			void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
			{
				writer.Write(_values, typeof(T[]), WriteFlags.None, progressTracker, null);
			}
		}
	}
}
