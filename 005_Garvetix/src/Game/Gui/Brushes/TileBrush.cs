using System.Collections.Generic;
using System.Text;
using Garvetix.Ships;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Game.Gui.Brushes
{
	/// <summary>
	/// Base type for the ship designer brushes; subclasses are picked by their serialized type
	/// name.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, ValueFieldName = "")]
	abstract class TileBrush
	{
		/// <summary>
		/// Implemented by whatever the brush paints onto, so the brush can ask which tiles it must
		/// leave alone.
		/// </summary>
		public interface IBrushable
		{
			/// <summary>
			/// Indicates if the specified tile shouldn't be overwritten with other tiles.
			/// </summary>
			/// <param name="ship">The current ship.</param>
			/// <param name="tile">The tile in question.</param>
			/// <param name="inBounds">Outputs if the tile is in bounds.</param>
			/// <returns>True if this tile is prohibited from being overwritten, else false.</returns>
			bool IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds);

			/// <summary>
			/// Gets the type of the specified tile.
			/// </summary>
			/// <param name="ship">The current ship.</param>
			/// <param name="tile">The tile in question.</param>
			/// <returns>The type of the specified tile.</returns>
			object GetTileType(Ship ship, IntVector2 tile);
		}

		public virtual Vector2 CursorOffset
		{
			get { return Vector2.Zero; }
		}

		/// <summary>
		/// Drag-mode brushes are given both the press tile and the current tile and build a shape
		/// between them.
		/// </summary>
		public virtual bool UseDragMode
		{
			get { return false; }
		}

		public virtual bool ExecuteOnPressOnly
		{
			get { return false; }
		}

		public virtual bool AlwaysAllowOverwrite
		{
			get { return false; }
		}

		public virtual bool SuppressExpensiveAlgorithms
		{
			get { return false; }
		}

		public virtual bool ShowCrewPaths
		{
			get { return true; }
		}

		public virtual bool ShowBuffs
		{
			get { return true; }
		}

		/// <summary>
		/// Appends the brushed tiles to allTiles without clearing it, and may append a label to
		/// cursorText when that is non-null.
		/// </summary>
		public abstract void GetTiles(IntVector2 startTile, IntVector2 curTile, List<IntVector2> allTiles, Ship ship,
			IBrushable brushable, StringBuilder cursorText);
	}
}
