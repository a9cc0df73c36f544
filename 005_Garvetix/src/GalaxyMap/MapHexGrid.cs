using System;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Backgrounds;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// Represents a map component that maintains a set of cells which represent hexagons on a map.
	/// </summary>
	class MapHexGrid : SceneComponent, IEnumerable<MapHexCell>, IDisposable
	{
		/// <summary>
		/// At most one cell per hex; Add throws on a duplicate hex.
		/// </summary>
		private readonly Dictionary<HHex, MapHexCell> _cells = new Dictionary<HHex, MapHexCell>();

		/// <summary>
		/// Quad buffer for every cell, rebuilt lazily in Draw after any change.
		/// </summary>
		private readonly GraphicsList<BGQuad> _quads = new GraphicsList<BGQuad>(App.Graphics, PerformanceMode.Dynamic);

		private bool _needRefreshQuads;

		/// <summary>
		/// Gets the map that this instance belongs to.
		/// </summary>
		public MapRoot Map { get; }

		/// <summary>
		/// Gets the configuration settings for this instance.
		/// </summary>
		public MapRules Rules
		{
			get { return GameApp.Rules.GalaxyMap; }
		}

		/// <summary>
		/// Gets the cell at the specified hex coordinate.
		/// </summary>
		/// <param name="hex">The hex coordinate of the cell to get.</param>
		/// <returns>The cell if one exists at the specified coordinate, else <c>null</c>.</returns>
		public MapHexCell this[HHex hex]
		{
			get
			{
				MapHexCell cell;
				_cells.TryGetValue(hex, out cell);
				return cell;
			}
		}

		/// <summary>
		/// Gets the number of cells currently contained by this instance.
		/// </summary>
		public int CellCount
		{
			get { return _cells.Count; }
		}

		public MapHexGrid(MapRoot map)
		{
			if (map == null)
			{
				throw new ArgumentNullException(nameof(map));
			}

			this.Map = map;
			// Lowest render bucket, while nodes use 10.
			this.RenderBucket = 0;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			_quads.Dispose();
		}

		/// <summary>
		/// Registers a cell with this instance.
		/// </summary>
		/// <param name="cell">The cell to add to this instance.</param>
		public void AddCell(MapHexCell cell)
		{
			if (cell == null)
			{
				throw new ArgumentNullException(nameof(cell));
			}
			if (cell.Map != this.Map)
			{
				throw new ArgumentException("The specified cell was not created for this map.", nameof(cell));
			}

			_cells.Add(cell.Hex, cell);
			// The buffer is emptied now and filled again on the next Draw, because RefreshQuads
			// only appends.
			_quads.Clear();
			_needRefreshQuads = true;
		}

		/// <summary>
		/// Removes a previously-registered cell for this instance.
		/// </summary>
		/// <param name="cell">The cell to remove.</param>
		public void RemoveCell(MapHexCell cell)
		{
			if (cell == null)
			{
				throw new ArgumentNullException(nameof(cell));
			}

			MapHexCell existingCell;
			_cells.TryGetValue(cell.Hex, out existingCell);
			// Checks identity, not just the hex, so a separate cell with the same hex cannot
			// remove the stored one.
			if (cell != existingCell)
			{
				throw new ArgumentException("The specified MapHexCell is not contained by this MapHexGrid.", nameof(cell));
			}

			_cells.Remove(cell.Hex);
			_quads.Clear();
			_needRefreshQuads = true;
		}

		/// <summary>
		/// Unregisters all cells currently contained by this instance.
		/// </summary>
		public void Clear()
		{
			_cells.Clear();
			_quads.Clear();
			// Nothing is left to draw, so no refresh is pending.
			_needRefreshQuads = false;
		}

		/// <inheritdoc />
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <inheritdoc />
		public IEnumerator<MapHexCell> GetEnumerator()
		{
			return _cells.Values.GetEnumerator();
		}

		/// <summary>
		/// Tells if this instance contains a cell at the specified hex coordinate.
		/// </summary>
		/// <param name="hex">The hex coordinate of the cell to query.</param>
		/// <returns>True if this instance contains a cell at the specified hex coordinate, else false.</returns>
		public bool HasCellAt(HHex hex)
		{
			return _cells.ContainsKey(hex);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			List<MapHexCell> cells = reader.ReadFromPath<List<MapHexCell>>("Cells");
			// The cells are read before the grid is cleared, so a failing read leaves the current
			// cells in place.
			Clear();
			foreach (MapHexCell cell in cells)
			{
				// AddCell throws if a loaded cell has a different map or a repeated hex.
				AddCell(cell);
			}
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			List<MapHexCell> cells = new List<MapHexCell>(this);
			writer.WriteToPath("Cells", cells);
		}

		/// <inheritdoc />
		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			if (_needRefreshQuads)
			{
				RefreshQuads();
			}

			using (App.Graphics.PushTransformMultiply(Node.WorldTransform))
			{
				App.Graphics.SetToMaterial(Rules.CellStylesMaterial);
				App.Graphics.Draw(_quads);
			}
		}

		private void RefreshQuads()
		{
			// The quads are rebuilt from scratch, so the old ones go first.
			_quads.Clear();
			foreach (var (hex, node) in _cells)
			{
				node.CreateQuads(hex.ToPoint(), _quads);
			}

			_needRefreshQuads = false;
		}
	}
}
