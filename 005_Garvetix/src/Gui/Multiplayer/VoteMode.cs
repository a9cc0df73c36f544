namespace Garvetix.Gui.Multiplayer
{
	/// <summary>
	/// How the votes of a <see cref="VoteWindow"/> vote decide it.
	/// </summary>
	internal enum VoteMode
	{
		/// <summary>
		/// Passes only when every player votes yes; the first no fails it.
		/// </summary>
		Unanimous,

		/// <summary>
		/// Passes when more than half of the players vote yes.
		/// </summary>
		Majority,
	}
}
