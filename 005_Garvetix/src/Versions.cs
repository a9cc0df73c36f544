namespace Garvetix;

/// <summary>
/// The game's version strings: the one multiplayer peers and lobbies must share, and the game
/// versions whose mods this version loads.
/// </summary>
internal static class Versions
{
	/// <summary>
	/// The version a multiplayer game is announced and joined with; a lobby game or a peer with
	/// any other version can't be joined.
	/// </summary>
	public static readonly string MPGameVersion = "0.15.18";

	/// <summary>
	/// The game versions a mod may name in its CompatibleGameVersions to count as compatible with
	/// this one.
	/// </summary>
	public static readonly string[] ModCompatibleGameVersions = { "0.15.18" };
}
