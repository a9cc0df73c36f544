/*
 * Times a block of work from its creation until Dispose, which makes it suited to a using block.
 * If the elapsed wall-clock time exceeds the threshold, it logs the task name and the current
 * stack trace.
 */
namespace Halfling
{
	using System;
	using Halfling.Logging;

	internal struct MeasureTime : IDisposable
	{
		public MeasureTime(DateTime timeStarted, string task, float exceedsSeconds)
		{
			this._timeStarted = timeStarted;
			this._task = task;
			this._exceedsSeconds = exceedsSeconds;
		}

		/// <summary>
		/// The default threshold is 2 seconds.
		/// </summary>
		public static MeasureTime LogIfExceeds(string task, float exceedsSeconds = 2)
		{
			return new MeasureTime(DateTime.Now, task, exceedsSeconds);
		}

		public void Dispose()
		{
			double time = (DateTime.Now - this._timeStarted).TotalSeconds;
			if (time > this._exceedsSeconds)
			{
				Logger.Log($"!!! {this._task} took {time} seconds.");
				Logger.Log(Environment.StackTrace);
			}
		}

		private readonly DateTime _timeStarted;
		private readonly string _task;
		private readonly float _exceedsSeconds;
	}
}
