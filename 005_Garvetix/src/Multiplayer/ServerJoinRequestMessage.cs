using Halfling.Platforms;
using Halfling.Serialization;

namespace Garvetix.Multiplayer
{
	/// <summary>
	/// Sent with the connection request to a lobby server. The server reads it as its own
	/// ServerJoinRequestMessage, so the serialized fields must stay the same on both sides.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class ServerJoinRequestMessage
	{
		/// <summary>
		/// The lobby server protocol version, checked against the server's list of compatible
		/// versions; it is not the game's own version.
		/// </summary>
		[Serialize] public string GameVersion;
		[Serialize] public string Password;
		[Serialize] public MachineID MachineID;

		public ServerJoinRequestMessage(string password, MachineID machineID)
		{
			GameVersion = "0.4.1";
			Password = password ?? "";
			MachineID = machineID;
		}
	}
}
