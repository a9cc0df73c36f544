/*
 * Helpers for generator stages: ToMultiple wraps a command sequence in one Multiple command, and
 * SafeRange draws a count while tolerating an empty or inverted range.
 */
using System;
using System.Collections.Generic;

namespace Garvetix.Generators.Ships
{
	static class Extensions
	{
		public static GeneratorCommand.Multiple
			ToMultiple<T>(this IEnumerable<T> commands, bool executeAsOne = false) where T : GeneratorCommand
		{
			return new GeneratorCommand.Multiple(commands, executeAsOne);
		}

		public static int SafeRange(this Halfling.Random.Rand rand, int min, int max)
        {
			if (rand == null)
				throw new ArgumentNullException(nameof(rand));

			// With min 3 and max 3, or with max below min, no random draw is made and max is
			// returned.
			if(max > min)
				return rand.Int32(min, max);
			else
				return max;
        }
	}
}
