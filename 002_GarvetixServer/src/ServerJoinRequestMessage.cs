/*
 * The join request a client serializes when connecting. CosmoServer reads its three explicitly
 * serialized fields to check the version against its compatible list, the password and machine
 * bans.
 */
using Halfling;
using Halfling.Network;
using Halfling.Platforms;
using Halfling.Serialization;
using static System.Linq.Enumerable;

namespace Garvetix.Server
{
	[ReflectiveSerialization(Explicit = true)]
	public class ServerJoinRequestMessage
	{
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
