/*
 * Builds a random asteroid ship by growing a cluster of 1x1 parts outward from the origin cell.
 * The loaded values MinParts, MaxParts and AsteroidPartTypes control how many parts are placed and
 * which part types are drawn. Each new part goes on a randomly chosen empty cell that touches the
 * side of an earlier part.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;

namespace Garvetix.Doodads
{
	[ReflectiveSerializable(Explicit = true)]
	class AsteroidGenerator
	{
		[Serial]
		public int MinParts;

		[Serial]
		public int MaxParts;

		[Serial]
		public string[] AsteroidPartTypes;

		public Ship GenerateAsteroid(ShipRules asteroidRules)
		{
			if (asteroidRules == null)
				throw new ArgumentNullException(nameof(asteroidRules));
			
			// Every listed part type must exist in the rules and be 1x1, because placement assumes
			// one part fills exactly one cell. First throws if no rule matches the ID.
			foreach (string partTypeID in AsteroidPartTypes)
			{
				PartRules partRules = asteroidRules.Parts.First(pr => pr.IDString == partTypeID);
				if (partRules.Size != IntVector2D.One)
					throw new InvalidOperationException(
						$"Asteroid part type '{partTypeID}' must be size 1x1.");
			}

			Ship asteroid = new Ship(asteroidRules, "", -2);

			int numParts = App.Rand.Int32(MinParts, MaxParts);
			// Frontier of candidate cells, seeded with the origin. A cell touching two placed
			// parts is added twice, which makes it more likely to be picked.
			List<IntVector2D> possibleCells = new List<IntVector2D>();
			possibleCells.Add(IntVector2D.Zero);
			for (int i = 0; i < numParts; ++i)
			{
				IntVector2D cell = possibleCells[App.Rand.Int32(0, possibleCells.Count - 1)];
				// RemoveAll, not Remove, so that every duplicate copy of the chosen cell leaves
				// the frontier and it cannot be picked again.
				possibleCells.RemoveAll(p => p == cell);
				string partTypeID = AsteroidPartTypes[App.Rand.Int32(0, AsteroidPartTypes.Length - 1)];
				PartRules partRules = asteroidRules.Parts.First(pr => pr.IDString == partTypeID);
				int startDir = App.Rand.Int32(0, 3);
				BlueprintPart part = asteroid.BlueprintParts.CreateBlueprintPart(partRules, cell, startDir);
				// Only free side neighbours join the frontier. Each 1x1 part adds at least one, so
				// the frontier never runs empty.
				foreach (IntVector2D possibleCell in part.GetAdjacentCells(PartRectType.Normal, AdjacencyFlags.Sides))
					if (!asteroid.BlueprintParts.HasPartAt(possibleCell, PartRectType.Normal))
						possibleCells.Add(possibleCell);
			}

			asteroid.MatchPhysicalToBlueprints(false);
			return asteroid;
		}
	}
}
