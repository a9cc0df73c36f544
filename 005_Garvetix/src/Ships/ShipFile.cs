using Halfling.IO;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	class ShipFile
	{
		[Serialize(Alias = "")]
		public AbsolutePath Filepath { get; private set; }

		public Ship ShipBlueprints { get; }
		
		
		[GenericConstructor]
		ShipFile(GenericSerialReader reader)
		{
			// The path is serialized under an empty alias, so it is the only value read.
			Filepath = reader.Read<AbsolutePath>();
			// Loading happens on deserialization, and blueprint validity is refreshed right after.
			ShipBlueprints = Ship.Load(Filepath, blueprintsOnly: true);
            ShipBlueprints.UpdateBlueprintValidity();
        }


		/// <summary>
		/// Lets a ShipFile be passed wherever a Ship is expected.
		/// </summary>
		public static implicit operator Ship(ShipFile sf) => sf.ShipBlueprints;
	}
}
