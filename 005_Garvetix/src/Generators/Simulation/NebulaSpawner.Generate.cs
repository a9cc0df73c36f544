using System.Collections.Generic;
using Garvetix.Nebulas;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Generators.Simulation
{
	internal partial class NebulaSpawner
	{
		/// <summary>
		/// Grows a patch of a drawn number of tris out from the one under the area's centre: each
		/// step turns a random tri from the edge of the patch (inside the area, and one the type
		/// rules let this spawner replace) into this nebula, and its neighbours join the edge. With
		/// symmetry each placed tri is copied into the other slices round the world origin.
		/// </summary>
		private void GenerateSplatFrom(Circle area, Range<int> triCount, SimRoot sim, Rand rand, NebulaSymmetry symmetry)
		{
			int count = rand.Int32(triCount);
			var addedTris = new HashSet<TriCoord>();
			var availableTris = new List<TriCoord>();
			AddAvailableTri(sim.Nebulas.GetCoordUnderWorldPoint(area.Center), addedTris, availableTris);

			int placed = 0;
			while (placed < count && availableTris.Count > 0)
			{
				int index = rand.Int32(0, availableTris.Count - 1);
				TriCoord tri = availableTris[index];
				RemoveAvailableTri(index, availableTris);
				// Under the regular shape a tri that was tried is not offered again.
				addedTris.Add(tri);

				if (!area.Contains(sim.Nebulas.GetWorldCenter(tri)) || !CanReplace(tri, sim))
					continue;
				if (ContiguousPathCheckSearchIterations is int iterations && !CheckPathContiguity(tri, iterations, sim))
					continue;

				SetSymmetric(tri, sim, symmetry);
				placed++;

				foreach (TriCoord adjacent in tri.GetAllAdjacent(false))
				{
					if (sim.Nebulas[adjacent] != NebulaType)
						AddAvailableTri(adjacent, addedTris, availableTris);
				}
			}
		}

		/// <summary>
		/// Whether a tri inside the circle round <paramref name="center"/> becomes this nebula: it
		/// must be within MaxDistanceFromWorldOrigin, of a type the spawner may replace, and (with
		/// a noise set) its noise, moved by the centre and edge offsets as it lies nearer the centre
		/// or the edge, must fall within PerlinNoiseRange. With symmetry the noise is read at the
		/// matching place of the first slice, so every slice looks alike.
		/// </summary>
		private bool TestLocation(Vector2 center, TriCoord tri, float triSize, uint seed, float radius, SimRoot sim, NebulaSymmetry symmetry)
		{
			Vector2 worldLoc = tri.Center * triSize;
			if (worldLoc.Length > MaxDistanceFromWorldOrigin)
				return false;
			if (!CanReplace(tri, sim))
				return false;

			float distRatio = radius > 0 ? worldLoc.DistanceTo(center) / radius : 0;
			if (distRatio > 1)
				return false;

			if (ContiguousPathCheckSearchIterations is int iterations && !CheckPathContiguity(tri, iterations, sim))
				return false;

			if (PerlinNoise == null)
				return true;

			// Polar coordinates run round the circle (as arc length at its rim) and out from its
			// centre.
			Vector2 noiseLoc = ToFirstSlice(worldLoc, symmetry);
			if (UsePolarPerlinCoordinates)
			{
				Vector2 fromCenter = noiseLoc - center;
				noiseLoc = new Vector2((float)Vector2.Zero.DirectionTo(fromCenter) * radius, fromCenter.Length);
			}

			float noise = PerlinNoise.GetValue(noiseLoc, seed);
			noise += PerlinNoiseCenterOffset * Mathx.Pow(1 - distRatio, PerlinNoiseCenterOffsetExponent);
			noise += PerlinNoiseEdgeOffset * Mathx.Pow(distRatio, PerlinNoiseEdgeOffsetExponent);
			return noise >= PerlinNoiseRange.Min && noise <= PerlinNoiseRange.Max;
		}

		/// <summary>
		/// Only tris of the listed types (when listed), and never of the excluded types.
		/// </summary>
		private bool CanReplace(TriCoord tri, SimRoot sim)
		{
			var type = sim.Nebulas[tri];
			if (OnlyReplaceNebulaTypes != null && !OnlyReplaceNebulaTypes.Contains(type))
				return false;
			if (DontReplaceNebulaTypes != null && DontReplaceNebulaTypes.Contains(type))
				return false;
			return true;
		}

		/// <summary>
		/// The place matching <paramref name="worldLoc"/> in the first slice round the world
		/// origin; mirrored slices fold over the slice's middle.
		/// </summary>
		private static Vector2 ToFirstSlice(Vector2 worldLoc, NebulaSymmetry symmetry)
		{
			if (symmetry == null || symmetry.Slices <= 1)
				return worldLoc;

			float sliceAngle = Mathx.TwoPi / symmetry.Slices;
			float angle = Mathx.Wrap((float)Vector2.Zero.DirectionTo(worldLoc), sliceAngle);
			if (symmetry.Mirrored && angle > sliceAngle / 2)
				angle = sliceAngle - angle;
			return Vector2.FromAngle((Direction)angle) * worldLoc.Length;
		}

		/// <summary>
		/// Sets the tri, and with symmetry its copies in every slice (and their mirror images).
		/// </summary>
		private void SetSymmetric(TriCoord tri, SimRoot sim, NebulaSymmetry symmetry)
		{
			sim.Nebulas[tri] = NebulaType;
			if (symmetry == null || symmetry.Slices <= 1)
				return;

			Vector2 worldLoc = sim.Nebulas.GetWorldCenter(tri);
			float sliceAngle = Mathx.TwoPi / symmetry.Slices;
			for (int i = 0; i < symmetry.Slices; i++)
			{
				setAt(worldLoc.RotateAroundOrigin(sliceAngle * i));
				if (symmetry.Mirrored)
					setAt(new Vector2(worldLoc.X, -worldLoc.Y).RotateAroundOrigin(sliceAngle * i));
			}

			void setAt(Vector2 loc)
			{
				var copy = sim.Nebulas.GetCoordUnderWorldPoint(loc);
				if (copy != tri && CanReplace(copy, sim))
					sim.Nebulas[copy] = NebulaType;
			}
		}
	}
}
