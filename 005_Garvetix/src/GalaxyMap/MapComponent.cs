/*
 * Base for map scene components. It requires a non-null MapRoot and exposes that map's game and
 * the global galaxy map rules.
 */
using System;
using Garvetix.Game;
using Halfling.Scene2D;

namespace Garvetix.GalaxyMap
{
	internal abstract class MapComponent : SceneComponent
	{
		public MapRules Rules => GameApp.Rules.GalaxyMap;

		public MapRoot Map { get; }

		public GameRoot Game => Map.Game;

		protected MapComponent(MapRoot map)
		{
			if (map == null) throw new ArgumentNullException(nameof(map));
			Map = map;
		}
	}
}
