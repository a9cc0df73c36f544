using System;
using System.Net;
using System.Net.Sockets;
using Halfling.Timing;
using Steamworks;

namespace Garvetix.Steamworks
{
	/// <summary>
	/// The address of a peer reached through Steam's networking: its Steam identity instead of an
	/// IP address and port.
	/// </summary>
	internal sealed class SteamEndPoint : EndPoint, IEquatable<SteamEndPoint>
	{
		public SteamNetworkingIdentity SteamID { get; }

		/// <summary>
		/// When a packet last went to or came from this peer; the socket forgets end points that
		/// stay unused too long.
		/// </summary>
		public Time LastUsed { get; set; }

		public override AddressFamily AddressFamily => AddressFamily.Unspecified;

		public SteamEndPoint(SteamNetworkingIdentity steamID)
		{
			SteamID = steamID;
		}

		public SteamEndPoint(CSteamID steamID)
		{
			var identity = new SteamNetworkingIdentity();
			identity.SetSteamID(steamID);
			SteamID = identity;
		}

		public bool Equals(SteamEndPoint other) => other is not null && SteamID.Equals(other.SteamID);

		public override bool Equals(object obj) => obj is SteamEndPoint other && Equals(other);

		public override int GetHashCode() => SteamID.GetHashCode();

		public override string ToString() => "steam:" + SteamID.GetSteamID();
	}
}
