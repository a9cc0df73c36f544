using System;
using System.Diagnostics;

namespace Halfling.Timing
{
	/// <summary>
	/// A clock that follows the wall clock: each AdvanceRealTime (or Poll) steps it by the real time
	/// elapsed since the previous one, scaled and capped as Advance does.
	/// </summary>
	public class RealTimeClock : Clock
	{
		readonly Stopwatch _stopwatch = Stopwatch.StartNew();
		TimeSpan _lastStopwatchTime;

		public RealTimeClock()
		{
			this.MaxDeltaTime = (Time)0.25f;
		}

		/// <summary>
		/// Steps the clock by the real time elapsed since the last step.
		/// </summary>
		public void AdvanceRealTime()
		{
			this.Poll();
		}

		/// <summary>
		/// Forgets the time elapsed since the last step, so a long pause (loading, a dialog) does
		/// not come out as one long frame.
		/// </summary>
		public void ResetThisFrameElapsedTime()
		{
			this._lastStopwatchTime = this._stopwatch.Elapsed;
		}

		protected override void DoPoll()
		{
			var now = this._stopwatch.Elapsed;
			var delta = (Time)(now - this._lastStopwatchTime);
			this._lastStopwatchTime = now;
			// Advance caps the step at MaxDeltaTime, so a long stall becomes one short frame.
			this.Advance(delta);
		}
	}
}
