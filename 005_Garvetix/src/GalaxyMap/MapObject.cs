using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// Represents a scene node used to designate an object within a map. Map objects are generally used by the game to attach special content within certain map
	/// nodes.
	/// </summary>
	[TrackMultipleReferences, SerialBaseType(Explicit = true, ValueFieldName = "")]
	abstract class MapObject : SceneNode, IGenericSerializable
	{
		#region Properties

		/// <summary>
		/// Gets the root map that this instance belongs to.
		/// </summary>
		public MapRoot Map
		{
			// Null when the node is not in a scene whose root is a MapRoot; Hex and Cell do not
			// guard against this.
			get { return Root as MapRoot; }
		}

		/// <summary>
		/// Gets the location hex that this instance resides in.
		/// </summary>
		public HHex Hex
		{
			get
			{
				var loc = Location;
				return HHex.FromPoint(ref loc);
			}
		}

		/// <summary>
		/// Gets the map cell that this instance belongs to.
		/// </summary>
		public MapHexCell Cell
		{
			get { return Map.HexGrid[Hex]; }
		}

		#endregion

		/// <summary>
		/// Initializes a new instance of this type.
		/// </summary>
		/// <param name="loc">The initial location of the new instance.</param>
		/// <param name="scale">The uniform scale of the new instance.</param>
		protected MapObject(Vector2 loc, float scale)
			: base()
		{
			Location = loc;
			UniformScale = scale;
		}

		/// <summary>
		/// Initializes a new instance of this type.
		/// </summary>
		/// <param name="reader">The serial reader to use for initialization.</param>
		protected MapObject(GenericSerialReader reader)
			: base()
		{
			// Reads the same keys that WriteTo writes; renaming one breaks old saves.
			Location = reader.ReadFromPath<Vector2>("Location");
			UniformScale = reader.ReadFromPath<float>("Scale");
		}

		/// <summary>
		/// Subclasses should call this base method and then write their own fields.
		/// </summary>
		public virtual void WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
			writer.WriteToPath("Location", Location);
			writer.WriteToPath("Scale", UniformScale);
		}
	}
}
