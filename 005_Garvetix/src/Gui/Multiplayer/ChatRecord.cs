/*
 * Immutable pair of a chat message's text and the time attached to it.
 */
namespace Garvetix.Gui.Multiplayer
{
	internal readonly struct ChatRecord
	{
		public readonly string Text;
		public readonly Halfling.Timing.Time Time;


		public ChatRecord(string text, Halfling.Timing.Time time)
		{
			Text = text;
			Time = time;
		}
	}
}
