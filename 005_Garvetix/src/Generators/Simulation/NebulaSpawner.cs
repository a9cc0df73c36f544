/*
 * Paints part of the simulation's triangle-based nebula grid with one nebula type. DoSpawn works
 * out a radius around the spawn location and reads an optional NebulaSymmetry from the DataStack.
 * If a splat tri count is configured it grows a splat, and otherwise it fills the circle. The
 * circle fill keeps each changed tri's previous type so that connected groups smaller than
 * MinPerlinNebulaTris can be put back. The remaining helpers keep a sorted candidate list that may
 * hold duplicates, and test whether a tri's non-nebula neighbours can still reach one another
 * without passing through it.
 */
#pragma warning disable CS0660, CS0661, CS1591

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Nebulas;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Collections;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Simulation
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "Nebula")]
	[TrackMultipleReferences]
	internal partial class NebulaSpawner : SimObjectSpawner
	{
		[Serialize]
		[PortableHash]
		public ID<NebulaTypeRules> NebulaType;

		[Serialize]
		[PortableHash]
		public float NebulaRadius;

		[Serialize(Optional = true)]
		[PortableHash]
		public DynamicValueMode MultiplyNebulaRadius;

		[Serialize(Optional = true)]
		[PortableHash]
		public DynamicValueMode AddNebulaRadius;

		/// <summary>
		/// When this has a value, DoSpawn grows a splat of tris instead of filling the whole
		/// circle.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public Range<int>? NebulaSplatTriCount;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool UseIrregularSplatShape;

		[Serialize(Optional = true)]
		[PortableHash]
		public int? ContiguousPathCheckSearchIterations;

		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<NebulaTypeRules>> OnlyReplaceNebulaTypes;

		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<NebulaTypeRules>> DontReplaceNebulaTypes;

		[Serialize(Optional = true)]
		[PortableHash]
		public PerlinNoise2D PerlinNoise;

		[Serialize(Optional = true)]
		[PortableHash]
		public float PerlinNoiseCenterOffset;

		[Serialize(Optional = true)]
		[PortableHash]
		public float PerlinNoiseEdgeOffset;

		[Serialize(Optional = true)]
		[PortableHash]
		public float MaxDistanceFromWorldOrigin = float.PositiveInfinity;

		[Serialize(Optional = true)]
		[PortableHash]
		public Range<float> PerlinNoiseRange = new Range<float>(0f, float.PositiveInfinity);

		[Serialize(Optional = true)]
		[PortableHash]
		public float PerlinNoiseEdgeOffsetExponent = 1f;

		[Serialize(Optional = true)]
		[PortableHash]
		public float PerlinNoiseCenterOffsetExponent = 1f;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool UsePolarPerlinCoordinates;

		/// <summary>
		/// <para>
		/// When this property is set to 1 or more, after creating nebula triangles within the nebula circle, the spawner will perform a contiguous search for each nebula tri
		/// If the search identifies a group of nearby nebula tris that are fewer than this number, that group will revert back to the type it was before the nebula spawner began
		/// </para>
		/// <para>
		/// <b>Default</b>: 0
		/// </para>
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public int MinPerlinNebulaTris;

		protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object? spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID? obj, Ship ship, StasisSpawner stasisSpawner, int? stasisShipIndex)> spawned)
		{
			// The multiplier is applied before the addend, so a base of 10, a multiplier of 2 and
			// an addend of 3 give 10 * 2 + 3 = 23.
			float radius = NebulaRadius * GetDynamicValue(MultiplyNebulaRadius, parentTree, areaRadius, 1f) + GetDynamicValue(AddNebulaRadius, parentTree, areaRadius, 0f);
			Circle area = new Circle(in loc, radius);
			// The bool result is ignored, so when the stack holds no NebulaSymmetry the out value
			// is passed on to the generators unchecked.
			DataStack.TryGetValue<NebulaSymmetry>(out var symmetry);
			Range<int>? nebulaSplatTriCount = NebulaSplatTriCount;
			if (nebulaSplatTriCount.HasValue)
			{
				GenerateSplatFrom(area, nebulaSplatTriCount.GetValueOrDefault(), sim, rand, symmetry);
			}
			else
			{
				GenerateInCircle(area, sim, rand, symmetry);
			}
		}

		/// <summary>
		/// Tests every tri the approximate circle query returns, nearest to the centre first, and
		/// paints those that pass TestLocation with this spawner's type.
		/// </summary>
		private void GenerateInCircle(Circle bounds, SimRoot sim, Rand rand, NebulaSymmetry symmetry)
		{
			HashSet<TriCoord> trisInBounds = new HashSet<TriCoord>();
			sim.Nebulas.GetApproxInside(bounds, trisInBounds);
			float triSize = sim.Nebulas.TriangleSize;
			// Drawn once per spawn, so every tri tested in this call gets the same value.
			uint scale = rand.UInt32();
			Dictionary<TriCoord, ID<NebulaTypeRules>> originalTypes = new Dictionary<TriCoord, ID<NebulaTypeRules>>();
			foreach (TriCoord tri in from t in trisInBounds
				orderby t.Center.DistanceSquaredTo(in bounds.Center)
				select t)
			{
				if (TestLocation(bounds.Center, tri, triSize, scale, bounds.Radius, sim, symmetry))
				{
					// Only tris changed here are recorded, so the revert step below can never
					// touch tris that already held this type before the spawn.
					originalTypes.Add(tri, sim.Nebulas[tri]);
					sim.Nebulas[tri] = NebulaType;
				}
			}
			// A group always has at least one tri, so a threshold of 0 or 1 could never revert
			// anything.
			if (MinPerlinNebulaTris <= 1)
			{
				return;
			}
			HashSet<TriCoord> filledTris = new HashSet<TriCoord>();
			HashSet<TriCoord> visitedTris = new HashSet<TriCoord>();
			foreach (TriCoord startTri in trisInBounds)
			{
				if (visitedTris.Add(startTri))
				{
					// FloodFill collects the connected group of tris of this spawner's type within
					// bounds, starting at startTri.
					sim.Nebulas.FloodFill(startTri, NebulaType, bounds, filledTris);
					// For example, with MinPerlinNebulaTris at 5, a connected group of 3 painted
					// tris goes back to its previous types.
					if (filledTris.Count < MinPerlinNebulaTris)
					{
						foreach (TriCoord filledTri in filledTris)
						{
							if (originalTypes.TryGetValue(filledTri, out var originalType))
							{
								sim.Nebulas[filledTri] = originalType;
							}
						}
					}
					// The set is reused for the next start tri, so it must be emptied here.
					filledTris.Clear();
				}
			}
		}

		private void AddAvailableTri(TriCoord tri, HashSet<TriCoord> addedTris, List<TriCoord> availableTris)
		{
			// When the shape is irregular, a tri enters the list at most once because addedTris
			// records it. Otherwise the tri is inserted again on each call unless something else
			// has added it to addedTris, so duplicates can build up.
			if (UseIrregularSplatShape ? addedTris.Add(tri) : (!addedTris.Contains(tri)))
			{
				// A negative result is the bitwise complement of the insertion point, which keeps
				// the list sorted by TriCoord's default ordering.
				int insertIndex = availableTris.BinarySearch(tri);
				if (insertIndex < 0)
				{
					insertIndex = ~insertIndex;
				}
				availableTris.Insert(insertIndex, tri);
			}
		}

		/// <summary>
		/// Removes every copy of the tri at index. Sorting keeps the copies next to each other: for
		/// [a,b,b,b,c] and index 2, first becomes 1, last becomes 3, and all three b entries go.
		/// </summary>
		private void RemoveAvailableTri(int index, List<TriCoord> availableTris)
		{
			TriCoord tri = availableTris[index];
			int first = index;
			while (first > 0 && availableTris[first - 1] == tri)
			{
				first--;
			}
			int last = index;
			while (last < availableTris.Count - 1 && availableTris[last + 1] == tri)
			{
				last++;
			}
			availableTris.RemoveRange(first, last - first + 1);
		}

		/// <summary>
		/// Seeds a nearest-first search from the first non-nebula neighbour of tri and puts the
		/// other non-nebula neighbours in unreached. The search never steps through tri itself, and
		/// each dequeue uses up one iteration. It returns true once every neighbour has been
		/// reached, or at once if tri has no more than one such neighbour. It returns false if the
		/// iterations run out or the queue empties first.
		/// </summary>
		private bool CheckPathContiguity(TriCoord tri, int iterations, SimRoot sim)
		{
			Vector2 triCenter = tri.Center;
			using TempMinQueue<TriCoord> queue = TempMinQueue<TriCoord>.Alloc(Comparer<TriCoord>.Create((TriCoord t1, TriCoord t2) => t1.Center.DistanceSquaredTo(in triCenter).CompareTo(t2.Center.DistanceSquaredTo(in triCenter))));
			using TempHashSet<TriCoord> visited = TempHashSet<TriCoord>.Alloc();
			using TempHashSet<TriCoord> unreached = TempHashSet<TriCoord>.Alloc();
			foreach (TriCoord adjacent in tri.GetAllAdjacent(true))
			{
				if (sim.Nebulas[adjacent] != NebulaType)
				{
					if (queue.Count == 0)
					{
						queue.Enqueue(adjacent);
						visited.Add(adjacent);
					}
					else
					{
						unreached.Add(adjacent);
					}
				}
			}
			while (iterations > 0 && queue.Count > 0 && unreached.Count > 0)
			{
				TriCoord current = queue.Dequeue();
				foreach (TriCoord adjacent in current.GetAllAdjacent(true))
				{
					// visited.Add both checks for and records the tri, so no tri is enqueued
					// twice.
					if (adjacent != tri && sim.Nebulas[adjacent] != NebulaType && visited.Add(adjacent))
					{
						queue.Enqueue(adjacent);
						unreached.Remove(adjacent);
					}
				}
				iterations--;
			}
			return unreached.Count == 0;
		}
	}
}
