/*
 * Adds doors where two adjacent cells are otherwise far apart or not connected at all. For each
 * cell in the bounding rectangle of the ship's parts, it tries a horizontal door and then a
 * vertical one. Path contiguity is refreshed before each check, so every check runs on contiguity
 * recomputed after the previous command was yielded.
 */
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Halfling.Geometry;
using Halfling.Random;
using System.Collections.Generic;
using Halfling.Developer.Editing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages
{
	class PlaceDoorsStage : GeneratorStage
	{
		[Serialize(Optional = true)]
		[EditableAttribute]
		[RangedAttribute(2, 20, HasSlider = true, SliderInterval = 1)]
		public int MinTravelDistance = 16;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		public DoorRules Door;

		public PlaceDoorsStage()
		{
			Door = Generator.ShipRules.DefaultDoor;
		}
		
		[GenericConstructor]
		protected PlaceDoorsStage(GenericSerialReader reader)
		: base(reader)
		{
			if (Door == null)
			{
				Door = Generator.ShipRules.DefaultDoor;
			}
		}

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			IntRect parts = currentShip.Parts.BoundingRect.Value;

			foreach (IntVector2 cell in parts)
			{
				currentShip.PathContiguity.UpdateContiguity();
				var doorLoc = new DoorLocation(cell, DoorOrientation.Horizontal);
				if (ShouldAddDoorAt(currentShip, doorLoc))
				{
					yield return AddDoor(Door, doorLoc);
				}

				currentShip.PathContiguity.UpdateContiguity();
				doorLoc = new DoorLocation(cell, DoorOrientation.Vertical);
				if (ShouldAddDoorAt(currentShip, doorLoc))
				{
					yield return AddDoor(Door, doorLoc);
				}
			}
		}

		private bool ShouldAddDoorAt(Ship ship, DoorLocation doorLoc)
		{
			if (!ship.Doors.CanAddDoorAt(doorLoc))
			{
				return false;
			}

			var path = ship.Paths.FindPath(doorLoc.Cell, doorLoc.OppositeCell);
			// A door is wanted when no path joins its two sides or the shortest one is at least
			// MinTravelDistance long; with the default of 16, a 10-step detour gives no door and a
			// 20-step detour gives one.
			return path == null || path.TotalLength >= MinTravelDistance;
		}
	}
}
