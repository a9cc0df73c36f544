/*
 * Captures a ship's storage capacities as plain lists in the constructor. It records each
 * ResourceStorage supplier's part location, rules ID, resource type and maximum, every tile cell
 * of each typed grid, and every flex-grid cell, along with the ship's total crew capacity.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Resources;
using Halfling.Geometry;
using Garvetix.Ships.Parts;

namespace Garvetix.Simulation.Stasis;

internal class ResourceStorageCapacities
{
	public readonly int Crew;
	// PartLocation, PartRulesID, ResourceRulesID, MaxResources
	public readonly List<(IntVector2 PartLocation, ID<PartComponentRules> PartRulesID, ID<ResourceRules> ResourceRulesID, int MaxResources)> RegularStorages = new List<(IntVector2 PartLocation, ID<PartComponentRules> PartRulesID, ID<ResourceRules> ResourceRulesID, int MaxResources)>();

	public readonly List<(IntVector2 ShipCell, ID<ResourceRules> TypedResourceType)> TypedResourceGridCells = new List<(IntVector2 ShipCell, ID<ResourceRules> TypedResourceType)>();

	public readonly List<(IntVector2 ShipCell, ID<ResourceRules>? FlexResourceType)> FlexResourceGridCells = new List<(IntVector2 ShipCell, ID<ResourceRules>? FlexResourceType)>();

	public ResourceStorageCapacities(Ship ship)
	{
		if (ship == null)
			throw new ArgumentNullException("ship");
		// OfType keeps only suppliers that are ResourceStorage and skips any other kind.
		foreach (ResourceStorage storage in BaseResourceStorage.GetAllSuppliersOnShip(ship).OfType<ResourceStorage>())
			RegularStorages.Add((storage.Part.Location, storage.Rules.ID, storage.ResourceType, storage.MaxResources));

		// Adds one entry per tile, so a grid of five tiles adds five entries that share the grid's
		// resource type.
		foreach (TypedResourceGrid grid in TypedResourceGrid.GetAllOnShip(ship))
			foreach (TypedResourceGrid.ResourceTile tile in grid)
				TypedResourceGridCells.Add((tile.ShipCell, grid.ResourceType));

		// The flex type is nullable, so a cell's entry may hold null.
		foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnShip(ship))
			foreach (FlexResourceGrid.ResourceTile tile in grid)
				FlexResourceGridCells.Add((tile.ShipCell, tile.PreferredResourceType.Confirmed));

		Crew = ship.Crew.TotalCrewCapacity;
	}
}
