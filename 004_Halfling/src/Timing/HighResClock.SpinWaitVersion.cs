/*
 * Advances a game clock from a running stopwatch. Each DoPoll measures real time since the last
 * reading, caps it at MaxDeltaTime, and adds the capped step to Time. _lastStopwatchTime is the
 * shared reference point, and ResetThisFrameElapsedTime moves it to now so that a long gap is not
 * counted on the next poll.
 */
using System;
using Halfling.Logging;

namespace Halfling.Timing
{
    public class HighResClock : Clock
    {
        //---------- Properties ----------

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

        public override Time DeltaTime
        {
            get
            {
                return _deltaTime;
            }
        }

        public Time RealDeltaTime
        {
            get { return _realDeltaTime; }
        }

        //---------- Implementation ----------

        protected override void Dispose(bool disposing)
        {
            lock (_lockObj)
            {
                if (!_disposed)
                {
                    if (disposing)
                    {
                        _stopwatch.Stop();
                    }

                    _disposed = true;
                }
            }

            base.Dispose(disposing);
        }

        public void ResetThisFrameElapsedTime()
        {
            _lastStopwatchTime = _stopwatch.Elapsed;
        }

        public override string GetDebugText()
        {
            return $"{GetType().Name}\n" +
                   $"  time: {Time}\n"
                   ;
        }

        protected override void DoPoll()
        {
            lock (_lockObj)
            {
                TimeSpan stopwatchTime = _stopwatch.Elapsed;

                _realDeltaTime = (Time)(stopwatchTime - _lastStopwatchTime);

                // Re-reads the stopwatch until it has moved past the last reading, so the real
                // step is always positive.
                while (_realDeltaTime <= (Time)0)
                {
                    stopwatchTime = _stopwatch.Elapsed;

                    _realDeltaTime = (Time)(stopwatchTime - _lastStopwatchTime);
                }

                // Only DeltaTime is capped: with 0.4 real seconds elapsed and MaxDeltaTime 0.25,
                // Time advances by 0.25 while RealDeltaTime stays 0.4.
                _deltaTime = (Time)Mathx.Min((float)_realDeltaTime, (float)MaxDeltaTime);

                // The real step is positive here, so a non-positive capped step comes from
                // MaxDeltaTime being zero or less.
                if (_deltaTime <= (Time)0)
                {
                    Logger.Log($"stopwatchTime: {_stopwatch.Elapsed}");
                    Logger.Log($"_lastStopwatchTime: {_lastStopwatchTime}");

                    throw new System.Exception($"Delta time is {_deltaTime}");
                }

                _time += _deltaTime;

                // Reuses this poll's reading rather than a fresh one, so time spent after it
                // counts toward the next step.
                _lastStopwatchTime = stopwatchTime;
            }
        }
    }
}
