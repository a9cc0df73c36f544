using Garvetix.Game;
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
			ShipBlueprints = LoadShipBlueprints();
        }


		/// <summary>
		/// The ship file at <paramref name="filepath"/>, its blueprints loaded at once as when it
		/// is read from rules.
		/// </summary>
		public ShipFile(AbsolutePath filepath)
		{
			Filepath = filepath;
			ShipBlueprints = LoadShipBlueprints();
		}

		public AbsolutePath FilePath => Filepath;

		/// <summary>
		/// The ship's name, taken from its file name.
		/// </summary>
		public string ShipName => Ship.GetNameFromFilename(Filepath);

		/// <summary>
		/// A new ship of <paramref name="playerIndex"/> holding only the file's blueprints, their
		/// validity brought up to date, with the unique ID <paramref name="reservedObjID"/> when
		/// one is given.
		/// </summary>
		public Ship LoadShipBlueprints(int playerIndex = 0, ObjectID reservedObjID = default)
		{
			Ship ship = Ship.Load(Filepath, playerIndex, blueprintsOnly: true);
			if (reservedObjID != default)
			{
				ship.SetUniqueID(reservedObjID);
			}
			ship.UpdateBlueprintValidity();
			return ship;
		}

		/// <summary>
		/// A new ship of <paramref name="playerIndex"/> with the file's blueprints and parts;
		/// with <paramref name="initializeCrew"/> it is readied (ammo filled, crew assigned). It
		/// gets the unique ID <paramref name="reservedObjID"/> when one is given.
		/// </summary>
		public Ship LoadFullShip(int playerIndex = 0, bool initializeCrew = false, ulong? randSeed = null,
			ObjectID reservedObjID = default)
		{
			Ship ship = Ship.Load(Filepath, playerIndex, blueprintsOnly: false, randSeed: randSeed);
			if (reservedObjID != default)
			{
				ship.SetUniqueID(reservedObjID);
			}
			ship.UpdateBlueprintValidity();
			if (initializeCrew)
			{
				ship.InitializeToReady();
			}
			return ship;
		}

		/// <summary>
		/// Lets a ShipFile be passed wherever a Ship is expected.
		/// </summary>
		public static implicit operator Ship(ShipFile sf) => sf.ShipBlueprints;
	}
}
