using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Halfling.Timing
{
	/// <summary>
	/// A clock that moves only when told to: SetTime jumps, Advance steps. Subclasses measure or
	/// scale time in DoPoll. Tasks from UntilElapsed complete on the Poll or Advance that reaches
	/// their due time.
	/// </summary>
	public class Clock : IDisposable
	{
		Time _clockTime;
		Time _clockDeltaTime;
		readonly List<(Time Due, TaskCompletionSource<bool> Source)> _waiters = new();

		/// <summary>
		/// Gets or sets the current time.
		/// </summary>
		public virtual Time Time
		{
			get { return this._clockTime; }
			set { this._clockTime = value; }
		}

		/// <summary>
		/// Gets the step of the last Poll or Advance.
		/// </summary>
		public virtual Time DeltaTime
		{
			get { return this._clockDeltaTime; }
		}

		/// <summary>
		/// The largest step one poll or Advance may take.
		/// </summary>
		public Time MaxDeltaTime { get; set; } = Time.PositiveInfinity;

		/// <summary>
		/// How many seconds pass on this clock for each second given to Advance (0.5 runs at half
		/// speed, 0 stops it).
		/// </summary>
		public float ScaleFactor { get; set; } = 1f;

		/// <summary>
		/// While true, Advance and polling leave the time where it is.
		/// </summary>
		public bool Paused { get; set; }

		/// <summary>
		/// Sets the time without a step; DeltaTime becomes zero.
		/// </summary>
		public void SetTime(Time time)
		{
			this.Time = time;
			this._clockDeltaTime = Time.Zero;
			this.CompleteWaiters();
		}

		/// <summary>
		/// Moves the time forward by deltaTime times ScaleFactor, capped at MaxDeltaTime (nothing
		/// while Paused); that step becomes DeltaTime.
		/// </summary>
		public void Advance(Time deltaTime)
		{
			var step = this.Paused ? Time.Zero : deltaTime * this.ScaleFactor;
			if (step > this.MaxDeltaTime)
				step = this.MaxDeltaTime;
			this._clockDeltaTime = step;
			this.Time += step;
			this.CompleteWaiters();
		}

		/// <summary>
		/// Updates the time (DoPoll), then completes the waits that are due.
		/// </summary>
		public void Poll()
		{
			this.DoPoll();
			this.CompleteWaiters();
		}

		/// <summary>
		/// Measures the step; a plain Clock has nothing to measure.
		/// </summary>
		protected virtual void DoPoll()
		{
		}

		/// <summary>
		/// A task that completes once this clock's time has moved `duration` past now. A duration of
		/// zero or less completes at once.
		/// </summary>
		public Task UntilElapsed(Time duration)
		{
			if (duration <= Time.Zero)
				return Task.CompletedTask;
			var source = new TaskCompletionSource<bool>();
			lock (this._waiters)
				this._waiters.Add((this.Time + duration, source));
			return source.Task;
		}

		void CompleteWaiters()
		{
			List<TaskCompletionSource<bool>>? due = null;
			var now = this.Time;
			lock (this._waiters)
			{
				for (int i = this._waiters.Count - 1; i >= 0; i--)
				{
					if (this._waiters[i].Due <= now)
					{
						(due ??= new()).Add(this._waiters[i].Source);
						this._waiters.RemoveAt(i);
					}
				}
			}
			// Completed outside the lock, in the order the waits were made; continuations may
			// start new waits.
			if (due != null)
			{
				for (int i = due.Count - 1; i >= 0; i--)
					due[i].TrySetResult(true);
			}
		}

		/// <summary>
		/// Gets a string that contains useful debug information.
		/// </summary>
		public virtual string GetDebugText()
		{
			return string.Format("{0}\n", this.GetType().Name) +
				string.Format("  time: {0}\n", this.Time);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
