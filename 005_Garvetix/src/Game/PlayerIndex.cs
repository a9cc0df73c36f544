namespace Garvetix.Game;

/// <summary>
/// Player indexes (ship allegiances) with a meaning of their own; the players' indexes are the
/// others.
/// </summary>
internal static class PlayerIndex
{
	/// <summary>
	/// No one's: the allegiance of a ship that no player controls any more (a junk ship, see
	/// Ship.IsJunk), which is never anyone's enemy.
	/// </summary>
	public const int Neutral = -3;

	/// <summary>
	/// The scrapper, to whom junk ships are handed: the same allegiance as <see cref="Neutral"/>.
	/// </summary>
	public const int Scrapper = Neutral;
}
