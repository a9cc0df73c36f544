/*
 * Holds one lobby's Steam ID, name, and current and maximum member counts.
 */
using Steamworks;

namespace Garvetix.Steamworks {
    /// <summary>
    /// Two instances with equal values in all four fields compare equal.
    /// </summary>
    public record PublicLobbyInfo(CSteamID LobbyID, string LobbyName, int CurMembers, int MaxMembers) { }
}
