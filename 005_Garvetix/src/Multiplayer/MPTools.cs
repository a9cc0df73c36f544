/*
 * Builds the localized chat line shown when a player leaves. It picks a format string for each
 * cause and fills in the player's name, and it throws for any cause other than the three handled.
 */
using Garvetix.Localization;
using System;

namespace Garvetix.Multiplayer
{
	static class MPTools
	{
		public static string GetPlayerLeaveMessage(string playerName, PlayerLeaveCause cause)
		{
			switch (cause)
			{
				case PlayerLeaveCause.Left:
					return Strings.FormatText("GameSetupScreen/PlayerLeftFmt", playerName);
                case PlayerLeaveCause.Disconnected:
					return Strings.FormatText("GameSetupScreen/PlayerDisconnectedFmt", playerName);
                case PlayerLeaveCause.Kicked:
					return Strings.FormatText("GameSetupScreen/PlayerKickedFmt", playerName);
                default:
                    throw new ArgumentOutOfRangeException(nameof(cause), cause, null);
            }
        }
	}
}
