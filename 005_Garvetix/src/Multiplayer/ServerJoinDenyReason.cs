namespace Garvetix.Multiplayer
{
	/// <summary>
	/// Why a lobby server refused the connection. The server sends it as a byte, so the values keep
	/// the server's order; <see cref="Unknown"/> is never sent and stands for a refusal that carried
	/// no reason.
	/// </summary>
	enum ServerJoinDenyReason : byte
	{
		ServerNotRunning,
		VersionIncompatible,
		IncorrectPassword,
		ServerFull,
		Banned,
		Unknown
	}
}
