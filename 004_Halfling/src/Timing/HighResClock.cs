using System;

using System.Diagnostics;

using Halfling.Performance;

namespace Halfling.Timing
{
	/// <summary>
	/// Provides a smoothed high-resolution clock.
	/// </summary>
	public partial class HighResClock : Clock
	{
		/// <summary>
		/// Gets or sets the current time.
		/// </summary>
		public override Time Time
		{
			get { return this._time; }
			set { this._time = value; }
		}

		/// <summary>
		/// Gets the `Time` of the last frame.
		/// </summary>
		public override Time DeltaTime
		{
			get { return this._deltaTime; }
		}

		/// <summary>
		/// Gets the `Time`, unsmoothed, of the last frame.
		/// </summary>
		public Time RealDeltaTime
		{
			get { return _realDeltaTime; }
		}

		/// <summary>
		/// Constructs an instances of the clock.
		/// </summary>
		public HighResClock()
		{
			this._lockObj = new LockObject();

			MaxDeltaTime = (Time)0.25f;
			_stopwatch = Stopwatch.StartNew();

			// The first poll runs from a zero baseline, so it yields a near-zero step rather than
			// garbage.
			Poll();
		}

		/// <summary>
		/// Releases resources, if `disposing` is true.
		/// </summary>
		/// <param name="disposing">
		/// True to release managed and unmanaged resources; otherwise, false, meaning to release only unmanaged resources.
		/// </param>
		protected override void Dispose(bool disposing)
		{
			// The lock serializes disposal with DoPoll, so the stopwatch is not stopped mid-poll.
			lock (this._lockObj)
			{
				if (!this._disposed)
				{
					if (disposing)
					{
						this._stopwatch.Stop();
					}
					this._disposed = true;
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Resets this frame's elapsed time to zero. Useful for when the game is paused and there exists a long elapsed time.
		/// </summary>
		public void ResetThisFrameElapsedTime()
		{
			// Moving the baseline to now makes the next poll measure only from this call,
			// discarding time spent paused.
			this._lastStopwatchTime = this._stopwatch.Elapsed;
		}

		/// <summary>
		/// Gets a string that contains useful debug information.
		/// </summary>
		/// <returns>Returns useful debug information.</returns>
		public override string GetDebugText()
		{
			return string.Format("{0}\n", this.GetType().Name) +
				string.Format("  time: {0}\n", this.Time);
		}

		protected override void DoPoll()
		{
			lock (this._lockObj)
			{
				TimeSpan nowStopwatchTime = this._stopwatch.Elapsed;
				this._realDeltaTime = (Time)(nowStopwatchTime - this._lastStopwatchTime);
				// A long stall, such as a breakpoint, advances Time by at most MaxDeltaTime;
				// RealDeltaTime still holds the full gap.
				this._deltaTime = (Time)Mathx.Min(
					(float)this.RealDeltaTime,
					(float)MaxDeltaTime);

				this._time += DeltaTime;
				// The baseline moves only after the delta is taken, so each stopwatch interval is
				// counted once.
				this._lastStopwatchTime = nowStopwatchTime;
			}
		}
	}
}
