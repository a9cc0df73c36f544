using System;
using System.Linq;

namespace Halfling.Timing
{
	/// <summary>
	/// Provides programmer-controlled time.
	/// </summary>
	public partial class ScaledClock : Clock
	{
		/// <summary>
		/// Gets or sets the current time.
		/// </summary>
		public override Time Time
		{
			get { return _time; }
			set { _time = value; }
		}

		/// <summary>
		/// Gets the `Time` of the last frame.
		/// </summary>
		public override Time DeltaTime
		{
			get { return _deltaTime; }
		}

		/// <summary>
		/// Constructs a `ScaledClock` with the specified internal clock.
		/// </summary>
		/// <param name="internalClock">
		/// The internal clock to use. Polling this clock causes the `internalClock` to be polled; this can be disabled using `autoPoll`.
		/// </param>
		/// <param name="autoPoll">
		/// True to have polling this clock also poll `internalClock`; or, false to only poll `internalClock` manually.
		/// </param>
		public ScaledClock(Clock internalClock, bool autoPoll)
		{
			if (internalClock == null)
			{
				throw new ArgumentNullException("internalClock");
			}

			this.InternalClock = internalClock;
			this._autoPoll = autoPoll;
			// Infinite cap means steps are limited only by the internal clock until a cap is set.
			this.MaxDeltaTime = (Time)float.PositiveInfinity;
			this.ScaleFactor = 1.0f;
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

		/// <summary>
		/// Updates the time from the internal clock.
		/// </summary>
		protected override void DoPoll()
		{			
			// With autoPoll off, the caller must poll the internal clock first, or the same
			// internal delta is applied again.
			if (this._autoPoll)
			{
				this.InternalClock.Poll();
			}

			// update time
			this._deltaTime = (Time)(Paused ? 0.0f : (float)InternalClock.DeltaTime * ScaleFactor);
			// Capping after scaling bounds the scaled step, so a 0.1 s internal step at factor 4
			// with a 0.25 s cap yields 0.25, not 0.4.
			this._deltaTime = (Time)Mathx.Min((float)this._deltaTime, (float)MaxDeltaTime);
			// Time only advances by the capped step, so it can fall behind the internal clock;
			// while paused it stands still.
			this._time += DeltaTime;
		}
	}
}
