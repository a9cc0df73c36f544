/*
 * Stores the clock's state: a lock, a stopwatch with its last reading, times, steps and disposal.
 */
using System;
using System.Diagnostics;

using Halfling.Performance;

namespace Halfling.Timing
{
	public partial class HighResClock
	{
		readonly LockObject _lockObj;
		readonly Stopwatch _stopwatch;
		TimeSpan _lastStopwatchTime;
		Time _time;
		Time _deltaTime;
		Time _realDeltaTime;
		bool _disposed;
	}
}
