using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using System;
using System.Collections.Generic;
using System.Linq;
using PartRules = Garvetix.Ships.Parts.PartRules;
using Halfling.Developer.Editing;

namespace Garvetix.Generators.Ships.Stages
{
	/// <summary>
	/// Generates multiple clustered asteroid fields inside of a <see cref="ReplaceWithAsteroidsStage"/>
	/// </summary>
	partial class AsteroidDepositsStage : GeneratorStage
	{
		/// <summary>
		/// Any combination of parts that may be generated. Defaults to the 'Asteroid'.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public ID<PartRules>[] Parts;

		/// <summary>
		/// Any combination of parts that will be replaced with asteroids, if any valid ones are found. Defaults to 'Asteroid'.
		/// Clone of <see cref="ReplaceWithAsteroidsStage.ReplaceableParts"/>
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public ID<PartRules>[] ReplaceableParts;

		/// <summary>
		/// Minimum amount of parts to spawn as a fraction of the cell count of the parent asteroid
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public float MinPartsFraction = 0.5f;
		/// <summary>
		/// Maximum amount of parts to spawn as a fraction of the cell count of the parent asteroid
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public float MaxPartsFraction = 0.5f;

		/// <summary>
		/// Minimum amount of parts in each individual deposit
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public int MinPartsPerDeposit = 10;
		/// <summary>
		/// Maximum amount of parts in each individual deposit
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public int MaxPartsPerDeposit = 10;

		public AsteroidDepositsStage()
		{
			Parts = new[] { Generator.ShipRules.Parts[0].ID };
			ReplaceableParts = new[] { Generator.ShipRules.Parts[0].ID };
		}

		[GenericConstructor]
		protected AsteroidDepositsStage(GenericSerialReader reader)
			: base(reader)
		{
			if (Parts == null)
				Parts = new[] { Generator.ShipRules.Parts[0].ID };
			if (ReplaceableParts == null)
				ReplaceableParts = new[] { Generator.ShipRules.Parts[0].ID };
		}

		public override IEnumerable<GeneratorCommand> Generate(Garvetix.Ships.Ship currentShip, Rand rand)
		{
			List<GeneratorCommand> commands = new List<GeneratorCommand>();
			int? targetCount;
			// A positive MaxPartsFraction wins over the count range; otherwise a MaxCount of -1 or
			// less gives no fixed target.
			switch (MaxPartsFraction > 0 ? 0 : MaxCount > -1 ? 1 : 2)
			{
				case 0:
					// For example, 200 parent cells with fractions 0.4 to 0.6 give between 80 and
					// 120 deposit parts.
					targetCount = (int)(currentShip.BlueprintParts.Count * rand.Flt(MinPartsFraction, MaxPartsFraction));
					break;
				case 1:
					targetCount = rand.Int32(MinCount, MaxCount);
					break;
				case 2:
					targetCount = null;
					break;
				default:
					throw new InvalidOperationException("Unexpected branch.");
			}

			// With no fixed target, a count is still drawn from MinCount to MaxCount here.
			int currentTarget = targetCount ?? rand.Int32(MinCount, MaxCount);
			if (!HasReplaceablePart(currentShip))
				yield break;
			while (currentTarget > 0)
			{
				BlueprintPart part;
				// Repeats until a replaceable part is found; the ship is known to hold one.
				do
				{
					part = currentShip.BlueprintParts[rand.Int32(0, currentShip.BlueprintParts.Count - 1)];
				} while (!ReplaceableParts.Contains(part.Rules.ID));

				// Each deposit is capped at the remaining target, so the last deposit cannot go
				// over it.
				int depositMax = rand.Int32(MinPartsPerDeposit.Min(currentTarget), MaxPartsPerDeposit.Min(currentTarget));
				int deposited = GenerateDeposit(currentShip, rand, depositMax, commands);
				// A deposit stops early when no replaceable neighbours are left, so the loop may
				// need many deposits to reach the target.
				currentTarget -= deposited;
			}

			foreach (var command in commands)
				yield return command;
		}

		private int GenerateDeposit(Garvetix.Ships.Ship currentShip, Rand rand, int max, List<GeneratorCommand> commands)
		{
			if (!HasReplaceablePart(currentShip))
				return 0;
			BlueprintPart part;
			do
			{
				part = currentShip.BlueprintParts[rand.Int32(0, currentShip.BlueprintParts.Count - 1)];
			} while (!ReplaceableParts.Contains(part.Rules.ID));

			// A second draw inside the cap of max, so deposits can be smaller than the size picked
			// by the caller.
			int target = rand.Int32(MinPartsPerDeposit.Min(max), MaxPartsPerDeposit.Min(max));

			List<IntVector2> availableCells = new List<IntVector2>();
			HashSet<IntVector2> addedCells = new HashSet<IntVector2>();

			void FlagAvailable(int x, int y)
			{
				IntVector2 c = new IntVector2(x, y);
				// Only cells not yet placed and holding a replaceable part can be added, which
				// keeps a deposit inside the asteroid.
				if (!addedCells.Contains(c))
				{
					BlueprintPart neighbor = currentShip.BlueprintParts[x, y, Garvetix.Ships.Parts.PartRectType.Normal];
					if (neighbor != null && ReplaceableParts.Contains(neighbor.Rules.ID))
					{
						// The list stays sorted, so each random pick depends only on the seed and
						// the cell set, not on insertion order.
						int index = availableCells.BinarySearch(c);
						if (index < 0)
							index = ~index;
						availableCells.Insert(index, c);
					}
				}
			}

			// Growth starts from the cell of a random replaceable part.
			availableCells.Add(part.Location);
			while (addedCells.Count < target && availableCells.Count > 0)
			{
				// Choose randomly from available cells
				int index = rand.Int32(0, availableCells.Count - 1);
				IntVector2 cell = availableCells[index];
				RemoveAvailableCell(availableCells, index);

				PartRules partRules = currentShip.Rules.PartsByID[rand.SelectElement(Parts)];
				int rotation = partRules.IsRotateable ? rand.Int32(0, 3) : 0;
				bool flip = partRules.IsFlippable && rand.Boolean();
				commands.Add(AddPart(partRules, cell, rotation, flip, false, true, false));
				addedCells.Add(cell);

				FlagAvailable(cell.X - 1, cell.Y);
				FlagAvailable(cell.X + 1, cell.Y);
				FlagAvailable(cell.X, cell.Y - 1);
				FlagAvailable(cell.X, cell.Y + 1);	
			}

			// Returns the number of parts actually placed, which may be below the target.
			return addedCells.Count;
		}

		private bool HasReplaceablePart(Garvetix.Ships.Ship ship)
		{
			for (int i = 0; i < ship.BlueprintParts.Count; i++)
				if (ReplaceableParts.Contains(ship.BlueprintParts[i].Rules.ID))
					return true;
			return false;
		}
	}
}
