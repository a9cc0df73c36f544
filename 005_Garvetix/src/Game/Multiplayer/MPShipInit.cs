/*
 * Carries one ship a player brings to the game: raw ship and icon bytes, its name and its cost.
 */
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	[ReflectiveSerialization(Explicit = true)]
	internal class MPShipInit
	{
		[Serialize]
		public readonly byte[] ShipData;

		[Serialize]
		public readonly byte[] IconData;

		[Serialize]
		public readonly string ShipName;

		[Serialize]
		public readonly int ShipCost;

		public MPShipInit(byte[] shipData, byte[] iconData, string shipName, int shipCost)
		{
			ShipData = shipData;
			IconData = iconData;
			ShipName = shipName;
			ShipCost = shipCost;
		}
	}
}
