using System;
using System.Collections.Generic;
using Halfling.IO;

namespace Garvetix.Ships
{
	/// <summary>
	///		Provides an unlimited cache of ship files that are loaded from file but not part of a
	///		savegame.
	/// </summary>
	internal static class ShipFileCache
	{
		// Fields //

		private static readonly Dictionary<AbsolutePath, Ship> s_cache
			= new Dictionary<AbsolutePath, Ship>();

		// Methods //

		/// <summary>
		///		Gets the <see cref="Ship"/> that was loaded from the specified file.
		/// </summary>
		/// <param name="path">
		///		The absolute path to the file that defines the ship to load.
		/// </param>
		/// <returns>
		///		The loaded ship.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		///		<paramref name="path"/> is null.
		/// </exception>
		public static Ship GetShip(AbsolutePath path)
		{
			if (path == null)
			{
				throw new ArgumentNullException(nameof(path));
			}

			// The lock covers the load itself, so two threads asking for the same path load it
			// only once.
			lock (s_cache)
			{
				if (!s_cache.TryGetValue(path, out var ship))
				{
					// The cache has no eviction, so every ship loaded here stays in memory for the
					// life of the process.
					ship = Ship.Load(path, 0, true, false, false);
					ship.UpdateBlueprintValidity();
					s_cache.Add(path, ship);
				}

				return ship;
			}
		}
	}
}
