/*
 * Maps a position to a difficulty tier using a set of tier-field origins. Origins are collected
 * through Add and later put in order as a chain that starts at the map node's spawn point, so
 * earlier origins stand for lower tiers. GetTier either returns the tier of the nearest origin or
 * blends all origins by inverse-square distance.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career;
using Garvetix.Simulation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Generators.Simulation
{
	[ReflectiveSerialization(Explicit = true)]
	class TierFieldManager
	{
		public SimRoot Sim { get; }
		public GameRoot Game => Sim.Game;
		public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;

		[Serialize(Optional = true, ReadContentOnly = true)]
		private readonly List<Vector2> _fieldOrigins = new List<Vector2>();
		[Serialize(Optional = true)]
		private bool _needsSort = true;

		public TierFieldManager(SimRoot sim)
		{
			Sim = sim;
		}

		public void Add(Vector2 loc)
		{
			_fieldOrigins.Add(loc);
			_needsSort = true;
		}

		public int GetTier(Vector2 loc)
		{
			CareerGameModeManager.MapNodeData data = GameMode.GetMapNodeData(Sim.MapNode);
			Range<int> tierRange = data.TierRange 
				?? throw new InvalidOperationException($"Can only use tier fields with nodes that have a tier range.");

			// Sorting waits until the first lookup, so all origins added before it are ordered
			// once. The flag is serialized, so a loaded manager keeps this state.
			if (_needsSort)
			{
				SortOrigins(_fieldOrigins, data.SpawnPoint);
				_needsSort = false;
			}

			int tierCount = (tierRange.Max - tierRange.Min + 1);
			// This branch applies when there is one origin per tier. Example: with tiers 1..3 and
			// three origins, a nearest origin at index 1 gives tier 2.
			if (tierCount == _fieldOrigins.Count)
			{
				// Sorted by distance, and we have the right number in each tier, or ignoring it is a reasonable inaccuracy
				float closestDist = float.PositiveInfinity;
				int closestIndex = -1;
				for (int i = 0; i < _fieldOrigins.Count; ++i)
				{
					Vector2 o = _fieldOrigins[i];
					float dist = o.DistanceSquaredTo(in loc);
					if (dist < closestDist)
					{
						closestDist = dist;
						closestIndex = i + tierRange.Min;
					}
				}

				return closestIndex;
			}
			else
			{
				// Use some other more granular method of selecting this stuff
				double weightedSum = 0;
				double sum = 0;
				for (int i = 0; i < _fieldOrigins.Count; ++i)
				{
					double originTier = (double)i / (_fieldOrigins.Count - 1);
					Vector2 o = _fieldOrigins[i];
					// Distances below 1 count as 1, so the weight stays finite at an origin.
					double dist = loc.DistanceTo(in o).Max(1);
					double magnitude = 1 / dist.Squared();
					weightedSum += originTier * magnitude;
					sum += magnitude;
				}

				double weight = weightedSum / sum;
				// Example: tiers 1..3, with loc on origin 1 of two and 10 away from origin 0. The
				// weight is 1/1.01, so the result is 1 + (int)(3 × 0.99) = 3.
				return (tierRange.Min + (int)(((tierRange.Max - tierRange.Min + 1) * weight))).Clamp(in tierRange);
			}
		}

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			_needsSort.GetIntegrityHash(iHash);
			_fieldOrigins.Count.GetIntegrityHash(iHash);
			foreach (Vector2 p in _fieldOrigins)
				p.GetIntegrityHash(iHash);
		}

		private void SortOrigins(List<Vector2> origins, Vector2 spawnPoint)
		{
			int count = origins.Count;
			List<Vector2> available = new List<Vector2>(origins);
			origins.Clear();

			while (available.Count > 0)
			{
				// Builds a greedy nearest-neighbour chain: each pick is the origin closest to the
				// previous pick.
				Vector2 closest = available.MinBy(p => p.DistanceSquaredTo(spawnPoint));
				available.Remove(closest);
				origins.Add(closest);
				spawnPoint = closest;
			}
		}
	}
}
