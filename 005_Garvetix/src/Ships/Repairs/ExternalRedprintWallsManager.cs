/*
 * Keeps the redprint external walls in step with the ship's destroyed parts. Adding or removing a
 * destroyed part only records the part and queues this manager for a geometry refresh with the
 * redprint renderer. The refresh then recomputes a situation code for each recorded part's
 * physical cells and all of their neighbours, and empties the set.
 */
#nullable enable
using System.Collections.Generic;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Ships.Repairs;

internal partial class ExternalRedprintWallsManager : ShipComponent, IGeometryRefreshable
{
	public ExternalBlueprintWallRules Rules => base.Ship.Rules.Blueprints.ExternalWalls;

	private readonly Dictionary<IntVector2, ManagedShipQuad> _walls = new Dictionary<IntVector2, ManagedShipQuad>();

	/// <summary>
	/// A set, so a part that changes several times before a refresh is updated only once.
	/// </summary>
	private readonly HashSet<DestroyedPart> _updatedParts = new HashSet<DestroyedPart>();

	public ExternalRedprintWallsManager(Ship ship)
	{
		ship.DestroyedParts.PartAdded += OnDestroyedPartAdded;
		ship.DestroyedParts.PartRemoved += OnDestroyedPartRemoved;
	}

	void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
	{
		foreach (DestroyedPart updatedPart in _updatedParts)
		{
			UpdateCells(updatedPart);
		}
		_updatedParts.Clear();
	}

	private void OnDestroyedPartAdded(DestroyedPart part)
	{
		_updatedParts.Add(part);
		base.Ship.RedprintRenderer.RegisterGeometryRefresh(this);
	}

	private void OnDestroyedPartRemoved(DestroyedPart part)
	{
		_updatedParts.Add(part);
		base.Ship.RedprintRenderer.RegisterGeometryRefresh(this);
	}

	private void UpdateCells(DestroyedPart part)
	{
		foreach (IntVector2 cell in part.GetCells(PartRectType.Physical))
		{
			UpdateCell(cell);
		}
		// Neighbouring cells are updated as well, since their walls depend on whether this part's
		// cells are occupied.
		foreach (IntVector2 adjacentCell in part.GetAdjacentCells(PartRectType.Physical, AdjacencyFlags.All))
		{
			UpdateCell(adjacentCell);
		}
	}

	private void UpdateCell(IntVector2 cell)
	{
		byte sitCode = CalculateSitCode(cell);
		UpdateCell(cell, sitCode);
	}

	private bool ShouldNotHaveWall(AdjacencyFlags ourWalls, IntVector2 ourCell, IntVector2 theirCell, AdjacencyFlags ourWallToCheck)
	{
		ourWalls &= ourWallToCheck;
		// If the two cells share a virtual internal cell, the neighbour counts as having every
		// wall. Otherwise its external walls come from its rules, or none if the cell holds no
		// destroyed part.
		AdjacencyFlags adjacencyFlags = ((!base.Ship.DestroyedParts.HasVirtualInternalCell(ourCell, theirCell)) ? (base.Ship.DestroyedParts[theirCell, PartRectType.Physical]?.Rules.GetExternalWalls(theirCell, base.Ship.DestroyedParts[theirCell, PartRectType.Physical].Location, base.Ship.DestroyedParts[theirCell, PartRectType.Physical].Rotation) ?? AdjacencyFlags.None) : AdjacencyFlags.All);
		adjacencyFlags &= ourWallToCheck.Rotate(2);
		// Returns true when we have no wall on the checked side, or the neighbour has no wall on
		// the side given by ourWallToCheck.Rotate(2).
		return ourWalls == 0 || adjacencyFlags == AdjacencyFlags.None;
	}
}
