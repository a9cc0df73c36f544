/*
 * Describes one built-in ship loaded from data. Reflective reading fills the serialized fields
 * first. The constructor then checks that the ship file exists, derives the lookup ID and
 * alternate IDs by hand, and builds landmark sprites when a stasis icon is given. It reads
 * GameApp.Rules and App.Graphics, so those must be ready before ships are deserialized. ID and
 * OtherIDs feed the portable hash even though the reflective pass does not read them.
 */
using Garvetix.Factions;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Data;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class BuiltinShipRules
{
	[PortableHash] public ID<BuiltinShipRules> ID;
	[PortableHash] public List<ID<BuiltinShipRules>>? OtherIDs;

	[Serialize(Optional = true), PortableHash] public string? IDPrefix;

	[Serialize, PortableHash]
	public ShipFile File;

	[Serialize(Optional = true), PortableHash]
	public ID<FactionRules>? Faction;

	[Serialize(Optional = true), PortableHash]
	public int? Tier;

	[Serialize(Optional = true), PortableHash]
	public int? SpawnTier;

	[Serialize(Optional = true), PortableHash]
	public int? Difficulty;

	[Serialize(Optional = true), PortableHash]
	public HashSet<ID<BuiltinShipTag>>? Tags;

	public StasisLandmarkIcons StasisLandmarkIcons;

	[GenericConstructor]
	protected BuiltinShipRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);

		if (!System.IO.File.Exists(File.FilePath))
		{
			throw new DeserializeException($"Ship file at path '{File.FilePath}' does not exist.");
		}

		// Without an explicit ID the ship file's name is used. A prefix is then joined with a
		// space, so prefix Pirate and name Corsair give Pirate Corsair. OtherIDs never get the
		// prefix.
		string idName = reader.HasValueAt("ID")
			? reader.ReadFromPath<string>("ID")
			: File.ShipName;

		if (IDPrefix is not null)
		{
			idName = $"{IDPrefix} {idName}";
		}

        ID = new(idName);

        if (reader.HasValueAt("OtherIDs"))
        {
            var otherIDsNames = reader.ReadFromPath<List<string>>("OtherIDs");
            OtherIDs = new();
            foreach (string otherIDName in otherIDsNames)
            {
                OtherIDs.Add(new(otherIDName));
            }
        }

        if (reader.HasValueAt("StasisIcon"))
        {
			var path = reader.ReadFromPath<AbsolutePath>("StasisIcon");
			var texture = App.Graphics.Textures.Load(path, TextureSampleMode.Linear, mipLevels: 2);
            var object_indicators = GameApp.Rules.Game.GameGui.ObjectIndicators;
			var direction = reader.ReadOptionalFromPath("FlightDirection", ShipFlightDirection.Up);
			// Each sprite copies a neutral ship dot sprite but swaps in the loaded texture. The
			// flight direction defaults to Up when absent.
			StasisLandmarkIcons = new(
				new Sprite(object_indicators.NeutralShipDotNormalSprite)
				{
					Texture = texture
				},
				new Sprite(object_indicators.NeutralShipDotHighlightedSprite)
				{
					Texture = texture
				},
				new Sprite(object_indicators.NeutralShipDotPressedSprite)
				{
					Texture = texture
				},
				direction.ToDirection());
		}
    }
}
