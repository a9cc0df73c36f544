/*
 * Reasons a join attempt can be refused, stored as one byte.
 */
namespace Garvetix.Gui.Multiplayer
{
	enum JoinDenyReason : byte
	{
		GameNotRunning,
		VersionIncompatible,
		DataIncompatible,
		OSIncompatible,
		ModsIncompatible,
		GameFull,
	}
}
