/*
 * Keeps external wall quads for blueprint cells in step with part changes. Adding or removing a
 * part queues it and asks the blueprint renderer for a geometry refresh; the refresh then
 * recomputes the sit code of every cell the part covers and every adjacent cell, and empties the
 * queue. Changes made during a temporary validity check are ignored.
 */
using Garvetix.Game;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using System.Collections.Generic;

namespace Garvetix.Ships.Blueprints
{
	partial class ExternalBlueprintWallsManager : ShipComponent, IGeometryRefreshable
	{
		public ExternalBlueprintWallRules Rules => Ship.Rules.Blueprints.ExternalWalls;

		private readonly Dictionary<IntVector2, ManagedShipQuad> _walls            = new Dictionary<IntVector2, ManagedShipQuad>();
		/// <summary>
		/// A set, so a part changed several times before the next refresh is processed once.
		/// </summary>
		private readonly HashSet<BlueprintPart>                  _updatedParts     = new HashSet<BlueprintPart>();

		public ExternalBlueprintWallsManager(Ship ship)
		{
			ship.BlueprintParts.PartAdded += OnBlueprintPartAdded;
			ship.BlueprintParts.PartRemoved += OnBlueprintPartRemoved;
		}

		void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
		{
			foreach (var part in _updatedParts)
			{
				UpdateCells(part);
			}

			_updatedParts.Clear();
		}

		private void OnBlueprintPartAdded(BlueprintPart part)
		{
			if (Ship.BlueprintParts.IsDoingTempValidityCheckUpdate)
				return;

			_updatedParts.Add(part);
			Ship.BlueprintRenderer.RegisterGeometryRefresh(this);
		}

		private void OnBlueprintPartRemoved(BlueprintPart part)
		{
			if (Ship.BlueprintParts.IsDoingTempValidityCheckUpdate)
				return;

			_updatedParts.Add(part);
			Ship.BlueprintRenderer.RegisterGeometryRefresh(this);
		}

		private void UpdateCells(BlueprintPart part)
		{
			foreach (var cell in part.GetCells(PartRectType.Physical))
			{
				UpdateCell(cell);
			}

			foreach (var adjCell in part.GetAdjacentCells(PartRectType.Physical, AdjacencyFlags.All))
			{
				UpdateCell(adjCell);
			}
		}

		private void UpdateCell(IntVector2 cell)
		{
			byte sitCode = CalculateSitCode(cell);

			UpdateCell(cell, sitCode);
		}

		/// <summary>
		/// Returns true when either our walls or theirs are empty after masking, ours by the check
		/// flags and theirs by those flags after Rotate(2); a virtual internal cell between the two
		/// counts as fully walled. Example: our part walls that side but theirCell is empty, so
		/// theirWalls is None and the result is true.
		/// </summary>
		private bool ShouldNotHaveWall(AdjacencyFlags ourWalls, IntVector2 ourCell, IntVector2 theirCell, AdjacencyFlags ourWallToCheck)
		{
			ourWalls &= ourWallToCheck;

			AdjacencyFlags theirWalls;
			if (Ship.BlueprintParts.HasVirtualInternalCell(ourCell, theirCell))
			{
				theirWalls = AdjacencyFlags.All;
			}
			else
			{
				var theirPart = Ship.BlueprintParts[theirCell, PartRectType.Physical];
				theirWalls = theirPart?.Rules.GetExternalWalls(theirCell, theirPart.Location, theirPart.Rotation) 
					?? AdjacencyFlags.None;
			}

			theirWalls &= ourWallToCheck.Rotate(2);

			bool shouldntHaveWall = ourWalls == AdjacencyFlags.None || theirWalls == AdjacencyFlags.None;
			return shouldntHaveWall;
		}
	}
}
