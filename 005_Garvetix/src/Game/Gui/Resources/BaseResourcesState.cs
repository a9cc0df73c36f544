/*
 * Finds the resource tile, storage, airlock or nugget under the mouse for the resource view's
 * selection states, and expands a chosen tile into its build-mirror counterparts.
 * GetTileUnderCursor maps the world mouse position into ship space and asks the part there for the
 * requested kinds in a fixed order: typed grid tile or UI storage, then flex tile, then airlock,
 * then the nugget lookup. GetMirroredTiles applies each enabled mirror axis in turn to every tile
 * found so far, so the axes combine. Results are cast to T with (T)(object), which throws if the
 * found object is not a T, so T must suit every kind requested.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game.SelectionStates;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Pooling;

#nullable enable

namespace Garvetix.Game.Gui.Resources; 

abstract class BaseResourcesState : BaseSelectionState
{
	public ResourceGuiRules Rules => GameApp.Rules.Game.GameGui.Resources;
	
	public virtual bool ShowAirlockTiles => false;
	
	protected BaseResourcesState(GameRoot game) : base(game) { }
	
	public virtual void GetContextButtons(List<Widget> btns)
	{
		// The base adds no buttons and only validates the list, so overrides can append to it.
		if (btns == null) throw new ArgumentNullException(nameof(btns));
	}
	
	/// <summary>
	/// The flags choose which kinds are searched, and the first hit wins. With typed and flex both
	/// set, a typed tile under the cursor is returned before any flex grid is checked. The nugget
	/// lookup still runs when no part lies under the cursor.
	/// </summary>
	protected T? GetTileUnderCursor<T>(
		Ship ship,
		bool typed = false,
		bool flex = false,
		bool ui = false,
		bool airlock = false,
		bool nugget = false
		) where T : class
	{
		var sp = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
		
		if (ship.Parts.GetPartUnderShipPoint(sp) is {} part)
		{
			if (typed || ui)
			{
				foreach (var store in BaseResourceStorage.GetAllOfTypeOnPart(ResourceRules.Stackable, part))
				{
					// With typed set, a grid store is only tested for a tile and never for a UI
					// rect. With typed clear, grids fall through to the UI test like any other
					// store.
					if (store is TypedResourceGrid grid && typed)
					{
						var tile = grid.GetTileUnderShipPoint(sp);
						if (tile != null)
							return (T) (object) tile;
					}
					else if (store != null && ui)
					{
						// The UI rect is compared against the ship-space point, so both are in
						// ship coordinates.
						if (store.UITileRect is {} uiRect && uiRect.Contains(sp))
							return (T) (object) store;
					}
				}
			}
			if (flex)
			{
				foreach (var flexGrid in FlexResourceGrid.GetAllOnPart(part))
				{
					var tile = flexGrid.GetTileUnderShipPoint(sp);
					if (tile != null)
						return (T) (object) tile;
				}
			}
			if (airlock)
			{
				var airlockPart = Airlock.GetOnPart(part);
				if (airlockPart != null)
					return (T) (object) airlockPart;
			}
		}
		
		if (nugget)
		{
			var nuggetTile = Sim.PlayerInput.GetNuggetUnderCursor();
			if (nuggetTile != null)
				return (T) (object) nuggetTile;
		}
		
		return null;
	}
	
	/// <summary>
	/// Holds the flags and working set so that the static local GetMirroredTile can take them by
	/// in-reference.
	/// </summary>
	private struct MirrorInfo<T> where T : class
	{
		public Ship ship;
		public bool typed;
		public bool ui;
		public Rect? uiTileRect;
		public TempHashSet<(T, MirrorAxis)> mirroredTiles;
		public bool flex;
		public bool airlock;
	}
	
	/// <summary>
	/// Yields lazily, and yields nothing when build mirroring is off. The original tile seeds the
	/// set with no axes (0) and is never yielded itself. A tile on a centreline mirrors onto itself
	/// and is still yielded, with the new axis bit.
	/// </summary>
	protected static IEnumerable<(T, MirrorAxis)> GetMirroredTiles<T>(
		Ship ship, T unmirroredTile, bool typed = false, bool flex = false, bool ui = false, bool airlock = false) where T : class
	{
		var info = new MirrorInfo<T>();
		info.ship = ship;
		info.typed = typed;
		info.ui = ui;
		info.flex = flex;
		info.airlock = airlock;
		
		if (!info.ship.Metadata.BuildMirrorEnabled)
			yield break;
		
		// In an iterator, this set is disposed when enumeration finishes or the caller disposes
		// the enumerator.
		using var mirroredTiles = TempHashSet<(T, MirrorAxis)>.Alloc();
		info.mirroredTiles = mirroredTiles;
		info.mirroredTiles.Add((unmirroredTile, 0));
		// This stays null unless the original is a BaseResourceStorage, and GetMirroredTile then
		// matches no non-grid storage.
		info.uiTileRect = (unmirroredTile as BaseResourceStorage)?.Rules.UITileRect;
		
		if ((info.ship.Metadata.BuildMirrorAxis & MirrorAxis.Vertical) != 0)
		{
			// Each pass iterates a copy because it adds to the set it reads from. For example,
			// with Vertical and Horizontal on, tile A yields A' (Vertical). The horizontal pass
			// then sees A and A' and yields A'' (Horizontal) and A''' (Vertical|Horizontal).
			using var snapshot = TempList<(T, MirrorAxis)>.Alloc(info.mirroredTiles);
			foreach (var (tile, axes) in snapshot)
			{
				if (GetTileCell(tile) is not {} spot)
					continue;
				
				var mirroredSpot = Ship.MirrorCellX(spot, info.ship.Metadata.GetBuildCenterlineX());
				var newAxes = axes | MirrorAxis.Vertical;
				
				// A mirrored cell with no part or no matching tile is skipped, and the later
				// passes use whatever the set holds.
				if (GetMirroredTile(mirroredSpot, newAxes, in info) is not {} mirroredTile)
					continue;
				
				// Yielded tiles are added back into mirroredTiles so later passes mirror them too.
				info.mirroredTiles.Add((mirroredTile, newAxes));
				yield return (mirroredTile, newAxes);
			}
		}
		
		if ((info.ship.Metadata.BuildMirrorAxis & MirrorAxis.Horizontal) != 0)
		{
			using var snapshot = TempList<(T, MirrorAxis)>.Alloc(info.mirroredTiles);
			foreach (var (tile, axes) in snapshot)
			{
				if (GetTileCell(tile) is not {} spot)
					continue;
				
				var mirroredSpot = Ship.MirrorCellY(spot, info.ship.Metadata.GetBuildCenterlineY());
				var newAxes = axes | MirrorAxis.Horizontal;
				
				if (GetMirroredTile(mirroredSpot, newAxes, in info) is not {} mirroredTile)
					continue;
				
				info.mirroredTiles.Add((mirroredTile, newAxes));
				yield return (mirroredTile, newAxes);
			}
		}
		
		if ((info.ship.Metadata.BuildMirrorAxis & MirrorAxis.DiagonalNESW) != 0)
		{
			using var snapshot = TempList<(T, MirrorAxis)>.Alloc(info.mirroredTiles);
			foreach (var (tile, axes) in snapshot)
			{
				if (GetTileCell(tile) is not {} spot)
					continue;
				
				var mirroredSpot = Ship.MirrorCellNESW(spot, info.ship.Metadata.GetBuildCenterlineNESW());
				var newAxes = axes | MirrorAxis.DiagonalNESW;
				
				if (GetMirroredTile(mirroredSpot, newAxes, in info) is not {} mirroredTile)
					continue;
				
				info.mirroredTiles.Add((mirroredTile, newAxes));
				yield return (mirroredTile, newAxes);
			}
		}
		
		if ((info.ship.Metadata.BuildMirrorAxis & MirrorAxis.DiagonalNWSE) != 0)
		{
			using var snapshot = TempList<(T, MirrorAxis)>.Alloc(info.mirroredTiles);
			foreach (var (tile, axes) in snapshot)
			{
				if (GetTileCell(tile) is not {} spot)
					continue;
				
				var mirroredSpot = Ship.MirrorCellNWSE(spot, info.ship.Metadata.GetBuildCenterlineNWSE());
				var newAxes = axes | MirrorAxis.DiagonalNWSE;
				
				if (GetMirroredTile(mirroredSpot, newAxes, in info) is not {} mirroredTile)
					continue;
				
				info.mirroredTiles.Add((mirroredTile, newAxes));
				yield return (mirroredTile, newAxes);
			}
		}
		
		// Uses the tile's rect origin, taken from the source interface first and then the sink. A
		// tile that is neither has no cell and is skipped.
		static IntVector2? GetTileCell(T tile)
		{
			return (tile as IResourceSource)?.TileRect?.Location
				?? (tile as IResourceSink)?.TileRect?.Location;
		}
		
		// Does a linear scan that matches only the rect's Location, so a multi-cell tile is found
		// only at its origin cell.
		static TTile? FindTileAtShipCell<TTile>(IEnumerable<TTile> grid, IntVector2 shipCell) where TTile : class, IResourceSource
		{
			foreach (var tile in grid)
			{
				if (tile.TileRect?.Location == shipCell)
					return tile;
			}
			return null;
		}
		
		// Searches the part at the mirrored cell in the same priority as the cursor lookup: typed
		// or UI storage, then flex, then airlock. It stops at the first match.
		static T? GetMirroredTile(IntVector2 mirroredSpot, MirrorAxis mirrorAxes, in MirrorInfo<T> info)
		{
			var mirroredPart = info.ship.Parts.GetPartAtCell(mirroredSpot);
			if (mirroredPart == null)
				return null;
			
			T? mirroredStorage = null;
			if (info.typed || info.ui)
			{
				foreach (var store in BaseResourceStorage.GetAllOfTypeOnPart(ResourceRules.Stackable, mirroredPart))
				{
					if (store == null)
						continue;
					if (store is TypedResourceGrid grid)
					{
						if (info.typed)
						{
							var tile = FindTileAtShipCell(grid, mirroredSpot);
							if (tile != null)
							{
								mirroredStorage = (T) (object) tile;
								break;
							}
						}
					}
					else
					{
						if (info.ui)
						{
							// Requires the original to have had a UI rect; without one, no
							// non-grid storage ever matches. The rules' rect is compared, as the
							// part at the mirrored cell already places the storage.
							if (info.uiTileRect.HasValue && store.Rules.UITileRect == info.uiTileRect)
							{
								mirroredStorage = (T) (object) store;
								break;
							}
						}
					}
				}
			}
			
			if (info.flex)
			{
				if (mirroredStorage == null)
				{
					foreach (var flexGrid in FlexResourceGrid.GetAllOnPart(mirroredPart))
					{
						// Flex tiles know their ship cell, so the mirrored cell is looked up
						// directly.
						var tile = FindTileAtShipCell(flexGrid, mirroredSpot);
						if (tile != null)
						{
							mirroredStorage = (T) (object) tile;
							break;
						}
					}
				}
			}
			
			if (info.airlock)
			{
				if (mirroredStorage == null)
				{
					var airlockPart = Airlock.GetOnPart(mirroredPart);
					// When the part has no airlock, the cast of null leaves the result null.
					mirroredStorage = (T?) (object) airlockPart;
				}
			}
			
			return mirroredStorage;
		}
	}
}
