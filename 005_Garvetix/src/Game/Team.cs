namespace Garvetix.Game;

/// <summary>
/// Team numbers with a meaning of their own; the players' teams are the others.
/// </summary>
internal static class Team
{
	/// <summary>
	/// No team: a spectator (observer) of the game, who sees everything and fights no one.
	/// </summary>
	public const int None = -1;

	/// <summary>
	/// The team of the human players in the modes where they play together against the
	/// computer's factions (career).
	/// </summary>
	public const int Humans = 0;
}
