/*
 * Lays out spawn points and capture points for a Domination match on a circle centred at the
 * origin, whose area grows with the number of points. Generate seeds one FastRand from the init's
 * seed and repeats TryGenerate until an attempt returns a map, so the same seed and rules produce
 * the same layout. Each attempt places one spawn per team on the edge of the circle. Next it
 * places lone, unowned capture points on the axis of symmetry. Last it places sets of one point
 * per team, copied by rotation or by a left-right mirror, checking each new point against
 * everything already placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;

namespace Garvetix.Modes.Pvp.Domination
{
	class DominationMap
	{
		/// <summary>
		/// This is the number of tries per placement before the current map attempt is abandoned.
		/// </summary>
		const int MAX_TRIES = 100;

		public readonly List<CapturePoint> CapturePoints = new();
		public readonly List<SpawnPoint> SpawnPoints = new();
		
		public DominationMap() { }


		public static DominationMap Generate(DominationModeRules rules, DominationMapRules mapRules, DominationInit init)
		{
			var rand = new FastRand(init.RandSeed);
			DominationMap map;
			do
			{
				// A null result means a placement ran out of tries. The next attempt continues the
				// same random sequence, so it gets new positions.
				map = TryGenerate(rand, rules, mapRules, init);
			}
			while (map == null);
			return map;
		}


		private static DominationMap TryGenerate(FastRand rand, DominationModeRules rules, DominationMapRules mapRules,
			DominationInit init)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			if (init == null) throw new ArgumentNullException(nameof(init));

			var map = new DominationMap();

			// The arrays are copied because their counts are decremented below, and the rules
			// arrays are read again on later attempts.
			var cpCounts = (int[])mapRules.CapturePointTypeCounts.Clone();
			var cpStartingCountsPerTeam = (int[])mapRules.StartingCapturePointTypeCountsPerTeam.Clone();

			int id = 0;

			// Reduce the amount of capture points per type so that at most one is left over after dividing among teams.
			for (int typeIndex = 0; typeIndex < cpCounts.Length; typeIndex++)
			{
				// For example, with 3 teams a count of 8 becomes 6 + 1 = 7, which is two sets of
				// three plus one lone point, while a count of 6 stays 6.
				int mod = cpCounts[typeIndex] % mapRules.Teams;
				if (mod > 0)
				{
					cpCounts[typeIndex] -= mod;
					cpCounts[typeIndex]++;
				}
			}

			// The circle is sized from the adjusted counts, so its area covers the points that
			// will actually be placed.
			var mapCircle = ComputeMapCircle(rules, cpCounts, mapRules.Teams);
			// Only two-team maps can be mirrored, and whether they are is chosen at random; other
			// maps rotate copies around the centre instead.
			bool mirrored = mapRules.Teams == 2 && rand.Boolean();

			var spawnPointRules = rules.SpawnPointType;
			int team = 0;
			var spawnLocs = GetSpawnLocations(rand, mapCircle, mirrored, mapRules.Teams);
			if (spawnLocs == null) return null;
			foreach (var loc in spawnLocs)
			{
				// Spawns face the map centre, and team numbers follow the order returned by
				// GetSpawnLocations, starting at 0.
				map.SpawnPoints.Add(new SpawnPoint(spawnPointRules, loc, loc.DirectionTo(mapCircle.Center), team));
				team++;
			}

			using (TempList<int> singleIndexes = TempList<int>.Alloc())
			{
				for (int i = 0; i < cpCounts.Length; i++)
				{
					// After the rounding above, a remainder here means exactly one lone point.
					// Removing it leaves a multiple of Teams for the set loop.
					if (cpCounts[i] % mapRules.Teams > 0)
					{
						singleIndexes.Add(i);
						cpCounts[i]--;
					}
				}
				// Randomize in case there is something in the order of assignment which is undesired.
				rand.RandomizeOrder(singleIndexes);

				foreach (int typeIndex in singleIndexes)
				{
					var pointRules = rules.CapturePointTypes[typeIndex];
					// Lone points get team -1 and lie on the axis of symmetry, so every team is
					// placed the same way relative to them.
					Vector2? loc = map.GetLoneLocation(rand, mapCircle, pointRules.Radius, mirrored, pointRules.MinDistanceBuffer);
					if (loc == null) return null;
					map.CapturePoints.Add(new CapturePoint(pointRules, loc.Value, -1, init, id++));
				}
			}

			using (TempList<int> setIndexes = TempList<int>.Alloc())
			{
				for (int i = 0; i < cpCounts.Length; i++)
				{
					// Adds the type once for each set of Teams points; for example, a count of 6
					// with 3 teams adds it twice.
					for (; cpCounts[i] > 0; cpCounts[i] -= mapRules.Teams)
					{
						setIndexes.Add(i);
					}
				}
				rand.RandomizeOrder(setIndexes);

				foreach (int typeIndex in setIndexes)
				{
					var pointRules = rules.CapturePointTypes[typeIndex];
					var locs = map.GetSetLocations(rand, mapCircle, pointRules.Radius, mirrored, pointRules.MinDistanceBuffer, mapRules.Teams);
					if (locs == null) return null;

					// The first location goes to the team whose spawn is closest, and copy i goes
					// to team team_+i. Each team therefore gets the copy that sits in the same
					// position relative to its own spawn.
					int team_ = map.GetClosestSpawnPoint(locs[0]).Team;

					for (int i = 0; i < locs.Count; i++)
					{
						var loc = locs[i];
						// Only the first StartingCapturePointTypeCountsPerTeam sets of a type
						// start owned. Once that counter reaches zero or below, later sets of the
						// type get -1.
						int correctTeam = cpStartingCountsPerTeam[typeIndex] > 0 ? (team_ + i) % mapRules.Teams : -1;
						map.CapturePoints.Add(new CapturePoint(pointRules, loc, correctTeam, init, id++));
					}
					cpStartingCountsPerTeam[typeIndex]--;
				}
			}

			return map;
		}

		private static Circle ComputeMapCircle(DominationModeRules rules, int[] cpCounts, int teams)
		{
			// Each spawn and each capture point type adds its AreaExpand to the total area, and
			// the radius is the circle with that area. This sums one AreaExpand per point of
			// each type.
			float totalArea = teams * rules.SpawnPointType.AreaExpand;

			for (int i = 0; i < cpCounts.Length; i++)
			{
				totalArea += rules.CapturePointTypes[i].AreaExpand * cpCounts[i];
			}

			// The radius comes from the area with r = sqrt(A/π); for example, a total area of
			// 314.16 gives a radius of 10.
			float mapRadius = Mathx.Sqrt(totalArea / 3.1415927f);
			return new Circle(Vector2.Zero, mapRadius);
		}

		private Vector2? GetLoneLocation(Rand rand, Circle mapCircle, float radius, bool mirrored, float minDistance)
		{
			// On a mirrored map a lone point must lie on the vertical line through the centre,
			// with up to MAX_TRIES random heights tried. Otherwise only the centre itself is
			// tried, once.
			if (mirrored)
			{
				Vector2 loc;
				int timeout = 0;
				do
				{
					if (timeout >= MAX_TRIES) return null;
					loc = new Vector2(mapCircle.Center.X, mapCircle.Center.Y + rand.Single(-mapCircle.Radius, mapCircle.Radius));
					timeout++;
				}
				while (!IsValidLocation(new Circle(loc, radius), minDistance, Enumerable.Empty<Vector2>()));
				return loc;
			}
			else
			{
				if (IsValidLocation(new Circle(mapCircle.Center, radius), minDistance, Enumerable.Empty<Vector2>()))
				{
					return mapCircle.Center;
				}
			}
			return null;
		}

		private static List<Vector2> GetSpawnLocations(Rand rand, Circle mapCircle, bool mirrored, int teams)
		{
			var list = new List<Vector2>();
			// Spawns sit on the circle's edge. A mirrored map always starts from the left side, so
			// the mirrored copy lands on the right.
			var loc = mapCircle.FindPointAtDirection(mirrored ? Direction.Left : rand.Direction());
			list.Add(loc);
			list.AddRange(GetSiblingLocations(loc, mirrored, teams));
			return list;
		}

		private List<Vector2> GetSetLocations(Rand rand, Circle mapCircle, float radius, bool mirrored, float minDistance, int teams)
		{
			var siblingLocs = new List<Vector2>();
			Vector2 loc;
			int timeout = 0;
			do
			{
				if (timeout >= MAX_TRIES) return null;
				// A candidate is rejected if it lies closer than minDistance to the centre, if it
				// clashes with points already placed, or if it is too close to one of its own
				// copies.
				loc = rand.PointInside(mapCircle);
				siblingLocs.Clear();
				siblingLocs.AddRange(GetSiblingLocations(loc, mirrored, teams));
				timeout++;
			}
			while (loc.DistanceTo(mapCircle.Center) < minDistance || !IsValidLocation(new Circle(loc, radius), minDistance, siblingLocs));

			// The original goes first, so index 0 is the candidate used later for the
			// closest-spawn lookup.
			siblingLocs.Insert(0, loc);

			return siblingLocs;
		}

		/// <summary>
		/// A candidate fails if its distance to any placed point is below minDistance or below that
		/// point's radius plus its buffer. Its copies are checked as circles of the same radius,
		/// using minDistance only.
		/// </summary>
		private bool IsValidLocation(Circle circle, float minDistance, IEnumerable<Vector2> siblingLocs)
		{
			foreach (var point in CapturePoints)
			{
				float dist = point.Circle.DistanceTo(circle);
				if (dist < minDistance || dist < point.Rules.Radius + point.Rules.MinDistanceBuffer) return false;
			}
			foreach (var point in SpawnPoints)
			{
				float dist = point.Circle.DistanceTo(circle);
				if (dist < minDistance || dist < point.Rules.Radius + point.Rules.MinDistanceBuffer) return false;
			}

			foreach (var loc in siblingLocs)
			{
				var otherCircle = new Circle(loc, circle.Radius);
				float dist = circle.DistanceTo(otherCircle);
				if (dist < minDistance) return false;
			}

			return true;
		}
		
		private static IEnumerable<Vector2> GetSiblingLocations(Vector2 loc, bool mirrored, int teams)
		{
			if (!mirrored)
			{
				// The copies are spaced at equal angles; for example, with 3 teams they fall at
				// 120 and 240 degrees around the origin.
				var degreesBetween = Angle.ThreeSixty / teams;
				for (int i = 1; i < teams; i++)
				{
					yield return loc.RotateAroundOrigin(degreesBetween * i);
				}
			}
			else
			{
				// This mirrors the point across the vertical axis through the origin.
				yield return new Vector2(-loc.X, loc.Y);
			}
		}
		
		private SpawnPoint GetClosestSpawnPoint(Vector2 loc)
		{
			SpawnPoint best = null;
			// Squared distances rank the same way as distances; the result is null if there are no
			// spawn points.
			float bestDist = float.MaxValue;
			foreach (var point in SpawnPoints)
			{
				var dist = point.Location.DistanceSquaredTo(loc);
				if (dist < bestDist)
				{
					best = point;
					bestDist = dist;
				}
			}

			return best;
		}
	}
}
