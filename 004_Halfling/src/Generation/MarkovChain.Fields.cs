using System.Collections.Generic;

namespace Halfling.Generation
{
	public partial class MarkovChain<T>
	{
		/// <summary>
		/// How many preceding items decide the next one.
		/// </summary>
		public int Order { get; }

		/// <summary>
		/// For each run of Order items, how often each item followed it.
		/// </summary>
		private readonly Dictionary<SubChain, Dictionary<T, int>> _frequencies;

		readonly partial struct SubChain
		{
			private readonly T[] _values;
			private readonly int _hash;
		}
	}
}
