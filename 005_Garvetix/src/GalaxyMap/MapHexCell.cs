using System;
using System.Collections.Generic;
using Garvetix.Data;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// Represents a cell in a map for a group of nearby map nodes.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class MapHexCell
	{
		/// <summary>
		/// Gets the map that this instance belongs to.
		/// </summary>
		public MapRoot Map { get; }

		/// <summary>
		/// Cell coordinate; it is the key MapHexGrid stores this cell under.
		/// </summary>
		[Serialize]
		public HHex Hex { get; private set; }

		[Serialize]
		public ID<MapCellStyleRules> StyleID { get; private set; }
		/// <summary>
		/// Looked up through the rules on each access, so only the ID is saved.
		/// </summary>
		public MapCellStyleRules Style
		{
			get { return GameApp.Rules.GalaxyMap.GetCellStyleByID(StyleID); }
		}

		[Serialize]
		public ulong StyleSeed { get; private set; }

		public MapHexCell(MapRoot map, HHex hex, ID<MapCellStyleRules> styleID, ulong styleSeed)
		{
			if (map == null)
			{
				throw new ArgumentNullException(nameof(map));
			}

			this.Map = map;
			this.Hex = hex;
			this.StyleID = styleID;
			this.StyleSeed = styleSeed;
		}

		/// <summary>
		/// Map is not saved; it is taken from the running load, so the map must be set as its
		/// custom object before cells are read.
		/// </summary>
		[GenericConstructor]
		private MapHexCell(GenericSerialReader reader)
		{
			Map = SerialState.CurrentOperation.GetCustomObject<MapRoot>();

			reader.ReflectiveRead(this);
		}

		/// <summary>
		/// Gets the set of all map nodes located within this cell.
		/// </summary>
		/// <param name="nodes">The non-null collection that receives the found nodes.</param>
		public void GetNodes(ICollection<MapNode> nodes)
		{
			// Nodes are looked up by this cell's hex and need not exist in the grid.
			Map.Nodes.GetNodesAt(Hex, nodes);
		}

		/// <summary>
		/// Gets the set of all map nodes located within this cell.
		/// </summary>
		/// <returns>A sequence containing all the found nodes.</returns>
		public IEnumerable<MapNode> GetNodes()
		{
			return Map.Nodes.GetNodesAt(Hex);
		}
	}
}
