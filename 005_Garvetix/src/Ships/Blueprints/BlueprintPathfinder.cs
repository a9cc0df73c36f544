/*
 * Finds crew and ammo routes across a ship blueprint by running A* over grid cells. NodeProvider
 * makes each cell holding a physical part a node, linking it to a four-way neighbour only when
 * speed factors, travel rules and walls with doors allow the move. Each public search first calls
 * FindAllShortestPaths from the part's rectangle with a predicate, then runs FindShortestPath to
 * the first matching cell to fill the caller's path list and return its cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using Halfling.Geometry;
using Halfling.Pathfinding;
using Garvetix.Ships.Rendering;

namespace Garvetix.Ships.Blueprints
{
	// Operates on Ship Blueprints, and should only ever be run on blueprints.
	class BlueprintPathfinder : AStarPathfinder<IntVector2>
	{
		private readonly NodeProvider _nodeProvider;

		public BlueprintPathfinder(Ship ship, ShipUpdateInfo sui = null)
			: base(new NodeProvider(ship, sui))
		{
			// The cast always succeeds because the base constructor was just handed a
			// NodeProvider.
			_nodeProvider = (NodeProvider)base._nodeProvider;
		}

		/// <summary>
		/// Returns the cost of the route to the first cell the search reports inside another part
		/// with crew capacity, filling path with that route; returns positive infinity when no such
		/// cell comes back.
		/// </summary>
		public float GetPathToNearestCrewSource(PartInfo part, ICollection<IntVector2> path)
		{
			foreach (var (cell, _) in FindAllShortestPaths(
				part.PhysicalRect, 
				cell =>
				{
					var partAtNode = _nodeProvider.GetPart(cell).Value;
					return partAtNode != part && partAtNode.Rules.CrewCapacity > 0;
				}, 
				5000))
			{
				// Compute the exact path from our sources to the starting node.
				return FindShortestPath(part.PhysicalRect, cell, path, int.MaxValue);
			}

			return float.PositiveInfinity;
		}

		public float GetPathToNearestAmmoSupplier(PartInfo part, ID<AmmoRules> ammoType, 
			Func<PartInfo, ID<PartToggleGuiRules>, int> getToggleMode, ICollection<IntVector2> path)
		{
			// When the requesting part can itself supply this ammo type, it may only draw from
			// suppliers that are not also supply targets; a part that cannot supply accepts any
			// supplier, including ones that are themselves refilled.
			bool allowIntermediateSuppliers = !part.Rules.CanBeAmmoSupplierForType(ammoType);

			foreach (var (cell, _) in FindAllShortestPaths(
				part.PhysicalRect,
				cell =>
				{
					var partAtNode = _nodeProvider.GetPart(cell).Value;
					if (partAtNode == part)
						return false;

					if (!partAtNode.Rules.CanBeAmmoSupplierForType(ammoType))
						return false;

					if (!allowIntermediateSuppliers && partAtNode.Rules.CanBeAmmoSupplierTargetForType(ammoType))
						return false;

					return CanSuppliesAmmoType(partAtNode, partAtNode.Rules.Components);
				},
				5000))
			{
				// Compute the exact path from our sources to the starting node.
				return FindShortestPath(part.PhysicalRect, cell, path, int.MaxValue);
			}

			return float.PositiveInfinity;

			// Reports whether any component stores this ammo type with supply enabled, looking
			// recursively into toggled component groups that are included in blueprints and
			// switched on according to getToggleMode.
			bool CanSuppliesAmmoType(PartInfo p, IEnumerable<PartComponentRules> components)
			{
				foreach (var component in components)
				{
					switch (component)
					{
						case AmmoStorageRules ammoStorageRules:
						{
							if (ammoStorageRules.SuppliesAmmo && ammoStorageRules.AmmoType == ammoType)
								return true;
						}
						break;

						case PartToggledComponentsRules toggledComponentsRules:
						{
							if (toggledComponentsRules.IncludeInBlueprints &&
							    toggledComponentsRules.IsBlueprintToggleOn(p.Rules, id => getToggleMode(p, id)) &&
							    CanSuppliesAmmoType(p, toggledComponentsRules.Components))
								return true;
						}
						break;
					}
				}

				return false;
			}
		}

		class NodeProvider : INodeProvider<IntVector2>
		{
			private readonly BlueprintPartsManager _parts;
			private readonly BlueprintDoorsManager _doors;
			private readonly ShipUpdateInfo        _sui;

			public NodeProvider(Ship ship, ShipUpdateInfo sui)
			{
				if (ship == null)
					throw new ArgumentNullException(nameof(ship));

				// A given ShipUpdateInfo must describe this ship, because GetPart and GetDoor read
				// from it instead of the blueprint managers.
				if (sui != null && sui.Ship != ship)
					throw new ArgumentException("ShipUpdateInfo's ship does not match the specified ship.");

				_parts = ship.BlueprintParts;
				_doors = ship.BlueprintDoors;
				_sui   = sui;
			}

			public IEnumerable<IntVector2> GetAdjacentNodes(IntVector2 cell)
			{
				var fromPart = GetPart(cell).Value;

				// Left and right change X by one, up decreases Y and down increases it; only
				// directions that pass CanTravel are yielded.
				if (CanTravel(new IntVector2(cell.X - 1, cell.Y), TravelDirection.Left))
					yield return new IntVector2(cell.X - 1, cell.Y);
				if (CanTravel(new IntVector2(cell.X + 1, cell.Y), TravelDirection.Right))
					yield return new IntVector2(cell.X + 1, cell.Y);
				if (CanTravel(new IntVector2(cell.X, cell.Y - 1), TravelDirection.Up))
					yield return new IntVector2(cell.X, cell.Y - 1);
				if (CanTravel(new IntVector2(cell.X, cell.Y + 1), TravelDirection.Down))
					yield return new IntVector2(cell.X, cell.Y + 1);

				// A move is refused when either part's rotated speed factor for the direction is
				// zero or less, the neighbour has no part, either part blocks travel across the
				// shared edge, or the two are different parts walled against each other with no
				// door between them.
				bool CanTravel(IntVector2 cell2, TravelDirection dir)
				{
					// Check if we're blocked leaving our current cell due to parts we have
					if (fromPart.Rules.CrewSpeedFactor.GetSpeed(dir, fromPart.Rotation) <= 0f)
						return false;

					// Check if the neighbour cell really exists (and also get its part if it does).
					if (!(GetPart(cell2) is PartInfo cell2Part))
						return false;

					// Check if we're blocked entering the neighbour cell due to parts it has
					if (cell2Part.Rules.CrewSpeedFactor.GetSpeed(dir, cell2Part.Rotation) <= 0f)
						return false;

					// Check if parts block the way
					if (fromPart.Rules.IsTravelBlocked(cell, dir, fromPart.Location, fromPart.Rotation))
						return false;
					// The neighbour is entered from the other side, so its blocking is checked
					// against the opposite direction.
					if (cell2Part.Rules.IsTravelBlocked(cell2, dir.Opposite(), cell2Part.Location, cell2Part.Rotation))
						return false;

					// Check if parts are walled off from each other, and if there's a door between them
					if (cell2Part != fromPart && fromPart.Rules.IsWalledAgainst(cell2Part.Rules))
					{
						var doorLoc = DoorLocation.BetweenRectAndCell(fromPart.PhysicalRect, cell2);

						if (GetDoor(doorLoc) is null)
							return false;
					}

					return true;
				}
			}

			public float EstimateDistanceBetween(IntVector2 cell1, IntVector2 cell2)
			{
				// Manhattan distance matches four-way steps: (0,0) to (3,-2) gives 3 + 2 = 5.
				return cell1.ManhattanDistanceTo(ref cell2);
			}

			public PartInfo? GetPart(IntVector2 cell)
			{
				if (_sui is not null)
					return _sui.GetCurrentBlueprintPartAtCell(cell, PartRectType.Physical);

				if (_parts[cell, PartRectType.Physical] is { } blueprintPart)
					return blueprintPart;

				return null;
			}

			private DoorInfo? GetDoor(DoorLocation loc)
			{
				if (_sui is not null)
					return _sui.GetCurrentBlueprintDoorAtLocation(loc);

				if (_doors[loc] is { } blueprintDoor)
					return blueprintDoor;

				return null;
			}
		}
	}
}
