namespace Halfling.Timing
{
	public partial class ScaledClock
	{
		readonly bool _autoPoll;
		Time _time;
		Time _deltaTime;

		/// <summary>
		/// The clock this one follows.
		/// </summary>
		public Clock InternalClock { get; }
	}
}
