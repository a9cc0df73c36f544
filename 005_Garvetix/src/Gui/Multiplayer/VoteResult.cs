/*
 * Outcome of a VoteWindow vote, completed once per vote.
 */
namespace Garvetix.Gui.Multiplayer
{
	internal enum VoteResult
	{
		Passed,
		/// <summary>
		/// Unanimous: the first no. Majority: half or more vote no.
		/// </summary>
		Failed,
	}
}
