using Halfling;
using Halfling.Platforms;
using Halfling.Serialization;

namespace Garvetix.Multiplayer {
	[ReflectiveSerialization(Explicit = true)]
	class LobbyPlayerUpdateMessage {
		/// <summary>
		/// True when the player should be dropped from the lobby list.
		/// </summary>
		[Serialize]
		public bool Removed;

		/// <summary>
		/// The player's name.
		/// </summary>
		[Serialize]
		public string PlayerName;

		/// <summary>
		/// True if the player is in a game
		/// </summary>
		[Serialize]
		public bool IsInGame;

		/// <summary>
		/// The game's name if IsInGame
		/// </summary>
		[Serialize]
		public string GameName;

		/// <summary>
		/// ID of the player on the platform they are on.
		/// </summary>
		[Serialize]
		public MachineID MachineID;

		public LobbyPlayerUpdateMessage(bool removed, string playerName, bool isInGame, string gameName) {
			Removed = removed;
			PlayerName = playerName;
			IsInGame = isInGame;
			GameName = gameName;
			// Always the local platform's machine ID, so this message only describes the player on
			// this machine.
			MachineID = App.Platform.MachineID;
		}
	}
}
