/*
 * Byte identifiers for the multiplayer message channels, numbered 0 to 9 with no value repeated,
 * one for each kind of traffic such as input ticks, host updates and chat.
 */
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Game.Multiplayer;

[SuppressMessage("ReSharper", "InconsistentNaming")]
internal static class ChannelIDs
{
	public const byte InputTick			= 0;
	public const byte HostUpdate		= 1;
	public const byte GameRpc			= 2;
	public const byte Chat				= 3;
	public const byte GameSetupRpc		= 4;
	public const byte GameLaunchFlow	= 5;
	public const byte GameUpdate		= 6;
	public const byte PlayerUpdate		= 7;
	public const byte GameResyncRpc		= 8;
	public const byte ModeRpc			= 9;
}
