/*
 * Describes one faction as data: each field is serialized, but only the ID and the two player
 * indices feed the portable hash. A faction owns two player slots, military and civilian. The
 * static lookups scan the global faction list and return the first faction owning either slot.
 * Ships resolve to a faction through their player index.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Factions
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class FactionRules
	{
		[Serialize]
		[PortableHash]
		public ID<FactionRules> ID;

		[Serialize]
		public KeyString NameKey;

		[Serialize]
		public ISprite Icon;

		[Serialize]
		public Color BorderColor;

		[Serialize]
		[PortableHash]
		public int MilitaryPlayerIndex;

		[Serialize]
		[PortableHash]
		public int CivilianPlayerIndex;

		public string TextIconName => $"faction_{ID}";

		/// <summary>
		/// Wraps TextIconName in an inline image tag, so ID 3 yields &lt;image
		/// name='faction_3'/&gt; for use in rich text.
		/// </summary>
		public string TextIconXml => "<image name='" + TextIconName + "'/>";

		public bool MatchesPlayer(int playerIndex)
		{
			return playerIndex == MilitaryPlayerIndex || playerIndex == CivilianPlayerIndex;
		}

		/// <summary>
		/// Returns the first match in list order, or null when no faction claims the index.
		/// MatchesPlayer uses the same test.
		/// </summary>
		public static FactionRules GetFaction(int playerIndex)
		{
			foreach (FactionRules faction in GameApp.Rules.Factions)
			{
				if (playerIndex == faction.MilitaryPlayerIndex || playerIndex == faction.CivilianPlayerIndex)
					return faction;
			}
			return null;
		}

		public static FactionRules GetShipFaction(Ship ship)
		{
			return GetFaction(ship.Metadata.PlayerIndex);
		}

		public static FactionRules GetShipFaction(MetaShip ship)
		{
			return GetFaction(ship.PlayerIndex);
		}
	}
}
