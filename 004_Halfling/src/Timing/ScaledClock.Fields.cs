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

		/// <summary>
		/// How many seconds pass on this clock for each second of the internal clock.
		/// </summary>
		public float ScaleFactor { get; set; }

		/// <summary>
		/// While true, polling leaves the time where it is.
		/// </summary>
		public bool Paused { get; set; }
	}
}
