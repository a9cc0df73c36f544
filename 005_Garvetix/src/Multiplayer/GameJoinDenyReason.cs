/*
 * Byte-backed reasons a join is refused; Unknown is 8, and TooManyPasswordAttempts follows it as
 * 9.
 */
namespace Garvetix.Multiplayer;

internal enum GameJoinDenyReason : byte
{
    GameNotRunning, VersionIncompatible, DataIncompatible, ModsIncompatible,
    GameClosed, GameFull, IncorrectPassword, Banned, Unknown,
    TooManyPasswordAttempts
}
