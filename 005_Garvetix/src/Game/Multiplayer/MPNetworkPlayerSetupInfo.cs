/*
 * Describes one human player's network identity, slot index, name and host flag as sent to every
 * machine.
 */
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	[ReflectiveSerialization(Explicit = true)]
	internal class MPNetworkPlayerSetupInfo
	{
		[Serialize]
		public readonly MessengerID PlayerID;

		[Serialize]
		public readonly int PlayerIndex;

		[Serialize]
		public readonly string Name;

		[Serialize]
		public readonly bool IsHost;

		/// <summary>
		/// The only mutable field, so a player can be marked as gone after construction.
		/// </summary>
		[Serialize]
		public bool HasLeft;

		public MPNetworkPlayerSetupInfo(MessengerID playerID, int playerIndex, string name, bool isHost, bool hasLeft = false)
		{
			PlayerID = playerID;
			PlayerIndex = playerIndex;
			Name = name;
			IsHost = isHost;
			HasLeft = hasLeft;
		}
	}
}
