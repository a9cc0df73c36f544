/*
 * Defines one kind of ammunition read from data. The reflective read fills the marked fields, and
 * the constructor then adds the instance to a dictionary shared by the current deserialize
 * operation, keyed by ID. It then turns whichever sprite layout the data uses into one jagged
 * array. Only ID and the three carry numbers feed the portable hash.
 */
using Garvetix.Ships.Rendering;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using Halfling.PortableHashing;
using Garvetix.Localization;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class AmmoRules
	{
		[Serialize, PortableHash]
		public ID<AmmoRules> ID;

		[Serialize]
		public KeyString NameKey;
		[Serialize(Optional = true)]
		public KeyString PluralNameKey;
		[Serialize(Optional = true), PortableHash]
		public int MaxCarried = 1;
		[Serialize(Optional = true), PortableHash]
		public int CarriesMultiple = 1;
		[Serialize(Optional = true), PortableHash]
		public float CarrySpeed = 1f;

		public AtlasSprite[][] CarriedSprites;

		public CrewQuadStatic[][] BaseAmmoQuads;

		#region Constructors

		[GenericConstructor]
		public AmmoRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);

			Dictionary<ID<AmmoRules>, AmmoRules> rulesByID =
				SerialState.CurrentOperation.GetCustomObject<Dictionary<ID<AmmoRules>, AmmoRules>>();
			// A second ammo entry with an ID already in the dictionary throws, so IDs must be
			// unique within one deserialize operation.
			if (rulesByID.ContainsKey(ID))
				throw new DeserializeException($"Duplicate ammo ID '{ID}'.");
			rulesByID.Add(ID, this);

			// The keys are tried in order, so "CarriedSprite" wins over "CarriedSprites", which
			// wins over "NestedCarriedSprites". A single sprite s becomes [[s]] and a flat array a
			// becomes [a]. With none of the keys, CarriedSprites stays null.
			if (reader.HasValueAt("CarriedSprite"))
			{
				AtlasSprite nestedSprite = reader.ReadFromPath<AtlasSprite>("CarriedSprite");
				CarriedSprites = new AtlasSprite[][] { new AtlasSprite[] { nestedSprite } };
			}
			else if (reader.HasValueAt("CarriedSprites"))
				CarriedSprites = new AtlasSprite[][] { reader.ReadFromPath<AtlasSprite[]>("CarriedSprites") };
			else if (reader.HasValueAt("NestedCarriedSprites"))
				CarriedSprites = reader.ReadFromPath<AtlasSprite[][]>("NestedCarriedSprites");
		}

		#endregion
	}
}
