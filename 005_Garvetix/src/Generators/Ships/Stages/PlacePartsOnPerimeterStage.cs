/*
 * Repeatedly scans the ship's bounding rectangle and yields an unrotated add command for every
 * cell that touches the exterior and passes the placement check.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages
{
	// Adds the given part onto every open location around the perimeter of the ship.
	class PlacePartsOnPerimeterStage : BasePlacePartsStage
	{
		[Editable]
		[Serialize(Optional = true)]
		public PartRules Part;

		[Editable]
		[Serialize(Optional = true), Ranged(1, 10)]
		public int Iterations = 2;


		public PlacePartsOnPerimeterStage()
		{
			Part = Generator.ShipRules.Parts[0];
		}

		[GenericConstructor]
		protected PlacePartsOnPerimeterStage(GenericSerialReader reader) : base(reader)
		{
			if (this.Part == null)
			{
				Part = Generator.ShipRules.Parts[0];
			}
		}


		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			// Each pass re-reads the bounds and re-tests every cell. When earlier commands have
			// been applied, a later pass can cover cells that only then reached the exterior,
			// building the shell up in layers.
			for(int i = 0; i < Iterations; ++i)
			{
				foreach (var loc in currentShip.Parts.BoundingRect.Value.Where(c => IsCellAdjacentToExterior(currentShip, c, true)))
				{
					if (IsCellAdjacentToExterior(currentShip, loc, true) &&
					    IsNewPartLocationValid(currentShip, Part, loc, 0))
					{
						yield return AddPart(Part, loc, 0, true, true, true);
					}
				}
			}
		}
	}
}
