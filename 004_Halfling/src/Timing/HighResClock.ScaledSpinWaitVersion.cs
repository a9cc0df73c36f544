using System;
using Halfling.Logging;

namespace Halfling.Timing
{
    /// <summary>
    /// High resolution clock that keeps track of its own ticks. Generally used to measure delta time 
    /// since last HighResClock.Poll() call.
    /// </summary>
    public class HighResClock : Clock
    {
        public override Time Time
        {
            get
            {
                return _time;
            }
            set
            {
                _time = value;
            }
        }

        /// <summary>
        /// Gets this frame's delta time based on the <see cref="HighResClock"/>'s 
        /// <see cref="Clock.ScaleFactor"/> and clamped to its <see cref="Clock.MaxDeltaTime"/>. Only up 
        /// to date after calling <see cref="Clock.Poll"/>.
        /// </summary>
        public override Time DeltaTime => _deltaTime;
        /// <summary>
        /// Uncapped stopwatch interval between the last two polls, before clamping to the maximum
        /// step.
        /// </summary>
        public Time RealDeltaTime => _realDeltaTime;

        protected override void Dispose(bool disposing)
        {
            lock (_lockObj)
            {
                if (!_disposed)
                {
                    if (disposing)
                    {
                        // Dispose managed resources.
                        _stopwatch.Stop();
                    }

                    _disposed = true;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Moves the baseline to now, so time spent before this call is left out of the next delta.
        /// </summary>
        public void ResetThisFrameElapsedTime()
        {
            _lastStopwatchTime = _stopwatch.Elapsed;
        }

        public override string GetDebugText()
        {
            return $"{GetType().Name}\n" +
                $"  time: {Time}\n";
        }

        protected override void DoPoll()
        {
            lock (_lockObj)
            {
                TimeSpan stopwatchTime = _stopwatch.Elapsed;

                _realDeltaTime = stopwatchTime - _lastStopwatchTime;

                // Wait until the stopwatch has advanced past the last poll.
                while (_realDeltaTime <= 0)
                {
                    stopwatchTime = _stopwatch.Elapsed;

                    _realDeltaTime = stopwatchTime - _lastStopwatchTime;
                }

                // A long stall is capped here: with a 0.1 cap, a 2 second gap adds only 0.1 to the
                // total.
                _deltaTime = Mathx.Min(_realDeltaTime * ScaleFactor, MaxDeltaTime);

                // Only reachable when the maximum step is zero or negative, since the real delta
                // is positive here.
                if (Mathx.Min(_realDeltaTime, MaxDeltaTime) <= 0)
                {
                    Logger.Log($"stopwatchTime: {_stopwatch.Elapsed}");
                    Logger.Log($"_lastStopwatchTime: {_lastStopwatchTime}");
                    throw new Exception($"Delta time is {_deltaTime}");
                }

                _time += _deltaTime;
                // The baseline moves to the sampled reading, not a fresh one, so no time falls
                // between frames.
                _lastStopwatchTime = stopwatchTime;
            }
        }
    }
}
