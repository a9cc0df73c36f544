using System.Collections.Generic;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Ships.Resources
{
	/// <summary>
	/// A displayed and a confirmed count kept apart for each ship, e.g. how much of a source each
	/// ship's crew expect to pick up. Not thread safe: callers lock the instance.
	/// </summary>
	internal class PerShipCount
	{
		private readonly Dictionary<Ship, MPValue<int>> _counts = new Dictionary<Ship, MPValue<int>>();

		/// <summary>
		/// Adds <paramref name="delta"/> to <paramref name="ship"/>'s count and returns the new
		/// count; a count back at zero is forgotten.
		/// </summary>
		public MPValue<int> AddCount(Ship ship, MPValue<int> delta)
		{
			_counts.TryGetValue(ship, out var count);
			count = new MPValue<int>(count.Displayed + delta.Displayed, count.Confirmed + delta.Confirmed);
			if (count.Displayed == 0 && count.Confirmed == 0)
				_counts.Remove(ship);
			else
				_counts[ship] = count;
			return count;
		}

		/// <summary><paramref name="ship"/>'s count, 0 for a ship with none.</summary>
		public int GetCount(Ship ship, MPValueType valueType)
		{
			return _counts.TryGetValue(ship, out var count) ? count.GetValue(valueType) : 0;
		}
	}
}
