/*
 * Gives the A* search its neighbor cells and distance estimate on a ship blueprint. A step to one
 * of the four orthogonal cells is allowed only if both parts allow crew speed that way, neither
 * part blocks travel on its side, and walled parts meet at a door. Parts and doors come from the
 * ShipUpdateInfo when one is given, and from the ship's blueprint otherwise.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Pathfinding;

namespace Garvetix.Ships.Blueprints
{
	internal partial class BlueprintPathfinder : AStarPathfinder<IntVector2>
	{
		private partial class NodeProvider : INodeProvider<IntVector2>
		{
			/// <summary>
			/// Throws if the ship is null or the update info belongs to another ship; the cached
			/// blueprint collections are read only when sui is null.
			/// </summary>
			public NodeProvider(Ship ship, ShipUpdateInfo sui)
			{
				if (ship == null)
					throw new ArgumentNullException("ship");
				if (sui != null && sui.Ship != ship)
					throw new ArgumentException($"{nameof(ShipUpdateInfo)}'s {"ship"} does not match the specified {nameof(ship)}.");
				_parts = ship.BlueprintParts;
				_doors = ship.BlueprintDoors;
				_sui = sui;
			}

			public IEnumerable<IntVector2> GetAdjacentNodes(IntVector2 cell)
			{
				const TravelDirection left = TravelDirection.Left;
				const TravelDirection right = TravelDirection.Right;
				const TravelDirection down = TravelDirection.Down;
				const TravelDirection up = TravelDirection.Up;
				// Value throws when no part covers the cell, so the search must start on a part.
				PartInfo partInfo = GetPart(cell).Value;

				IntVector2 cell2;
				if (Go(cell2 = new IntVector2(cell.X - 1, cell.Y), left))
					yield return cell2;

				if (Go(cell2 = new IntVector2(cell.X + 1, cell.Y), right))
					yield return cell2;

				if (Go(cell2 = new IntVector2(cell.X, cell.Y - 1), up))
					yield return cell2;

				if (Go(cell2 = new IntVector2(cell.X, cell.Y + 1), down))
					yield return cell2;

				bool Go(IntVector2 cell2, TravelDirection dir)
				{
					if (partInfo.Rules.CrewSpeedFactor.GetSpeed(dir, partInfo.Rotation, partInfo.FlipX) <= 0f)
						return false;

					PartInfo? maybePart = GetPart(cell2);
					if (!maybePart.HasValue)
						return false;
					PartInfo part = maybePart.GetValueOrDefault();
					if (part.Rules.CrewSpeedFactor.GetSpeed(dir, part.Rotation, part.FlipX) <= 0f)
						return false;

					if (partInfo.Rules.IsTravelBlocked(cell, dir, partInfo.Location, partInfo.Rotation, partInfo.FlipX))
						return false;
					// The destination is entered from its far side, hence the opposite direction.
					if (part.Rules.IsTravelBlocked(cell2, dir.Opposite(), part.Location, part.Rotation, part.FlipX))
						return false;

					// Walls count only between different parts; the door is looked up between the
					// source's physical rect and the destination cell.
					if (part != partInfo && partInfo.Rules.IsWalledAgainst(part.Rules) && !GetDoor(DoorLocation.BetweenRectAndCell(partInfo.PhysicalRect, cell2)).HasValue)
						return false;

					return true;
				}
			}

			public float EstimateDistanceBetween(IntVector2 cell1, IntVector2 cell2)
			{
				// Matches four-way steps: from (0,0) to (3,-2) gives 5.
				return cell1.ManhattanDistanceTo(ref cell2);
			}

			public PartInfo? GetPart(IntVector2 cell)
			{
				if (_sui is not null)
					return _sui.GetCurrentBlueprintPartAtCell(cell, PartRectType.Physical, false);
				else
					return _parts[cell, PartRectType.Physical];
			}

			private DoorInfo? GetDoor(DoorLocation loc)
			{
				if (_sui is not null)
					return _sui.GetCurrentBlueprintDoorAtLocation(loc);
				else
				{
					BlueprintDoor door = _doors[loc];
					if (door is null)
						return null;
					else
						return door;
				}
			}
		}
	}
}
