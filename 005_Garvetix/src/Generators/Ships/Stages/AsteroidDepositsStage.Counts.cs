using System.Collections.Generic;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Generators.Ships.Stages
{
	partial class AsteroidDepositsStage
	{
		/// <summary>
		/// Fewest deposit parts in all, used when MaxPartsFraction is 0 or less.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public int MinCount;

		/// <summary>
		/// Most deposit parts in all, used when MaxPartsFraction is 0 or less; -1 or less sets no
		/// fixed total.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public int MaxCount;

		/// <summary>
		/// A cell can be flagged available more than once, and the list is kept sorted, so every
		/// copy of the cell at <paramref name="index"/> sits beside it and is removed with it.
		/// </summary>
		private static void RemoveAvailableCell(List<IntVector2> availableCells, int index)
		{
			IntVector2 cell = availableCells[index];
			int first = index;
			while (first > 0 && availableCells[first - 1] == cell)
				first--;
			int last = index;
			while (last < availableCells.Count - 1 && availableCells[last + 1] == cell)
				last++;
			availableCells.RemoveRange(first, last - first + 1);
		}
	}
}
