using System;
using System.Collections.Generic;
using Garvetix.Data;
using Halfling.Geometry;
using Halfling.Graphics;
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

		/// <summary>
		/// Adds the quads of this cell's decorative objects, placed around <paramref name="center"/>.
		/// The objects come from the style's rules and a generator seeded with StyleSeed, so a cell
		/// always looks the same.
		/// </summary>
		/// <param name="center">The world location of the cell's center.</param>
		/// <param name="quads">The non-null list that receives the quads.</param>
		public void CreateQuads(Vector2 center, GraphicsList<BGQuad> quads)
		{
			if (quads == null)
			{
				throw new ArgumentNullException(nameof(quads));
			}

			var style = Style;
			if (style?.Objects == null)
			{
				return;
			}

			var rand = new FastRand(StyleSeed);
			foreach (MapCellObjectRules obj in style.Objects)
			{
				// Objects without an atlas image can't be drawn.
				if (obj.UVRects == null || obj.UVRects.Length == 0)
				{
					continue;
				}

				int count = rand.Int32(obj.Count);
				for (int i = 0; i < count; i++)
				{
					var loc = rand.PointInside(new Circle(ref center, obj.MaxDistFromCenter));
					var size = rand.Vector2(obj.Size) * rand.Single(obj.Scale);
					Direction rot = obj.Rot.NearEdge + rand.Single() * (float)obj.Rot.Width;
					var uvRect = obj.UVRects[rand.Int32(0, obj.UVRects.Length - 1)];
					var color = Color.FromHSVA(rand.Single(obj.ColorHue), rand.Single(obj.ColorSat), rand.Single(obj.ColorVal), rand.Single(obj.ColorAlpha));
					float spinSpeed = (float)rand.Angle(obj.RotSpeed);
					float twinkleInterval = (float)rand.Time(obj.TwinkleInterval);
					var twinkleAddColor = Color.Lerp(obj.TwinkleAddColor.Min, obj.TwinkleAddColor.Max, rand.Single());
					quads.Add(new BGQuad(loc, size, rot, uvRect, color, spinSpeed, twinkleInterval, twinkleAddColor));
				}
			}
		}
	}
}
