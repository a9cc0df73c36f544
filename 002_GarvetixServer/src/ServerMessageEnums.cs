using System;

namespace Garvetix.Server
{
	/// <summary>
	/// Sent as a byte, so existing values must keep their order. New reasons go at the end.
	/// </summary>
	public enum ServerJoinDenyReason : byte
	{
		ServerNotRunning,
		VersionIncompatible,
		IncorrectPassword,
		ServerFull,
		Banned
	}

	/// <summary>
	/// Different types of things that a client from a multiplayer Lobby can subscribe to.
	/// </summary>
	[Flags]
	public enum LobbySubscriptions : int
	{
		/// <summary>
		/// These are bit flags that combine. For example, Games | Chat equals 0x5.
		/// </summary>
		None = 0x0,

		/// <summary>
		/// Subscribe to create/update/delete events for games in this lobby.
		/// </summary>
		Games = 0x1,
		
		/// <summary>
		/// Subscribe to player join/leave events for games in this lobby.
		/// </summary>
		Players = 0x2,

		/// <summary>
		/// Subscribe to chat events for players in this lobby.
		/// </summary>
		Chat = 0x4,
	}
}
