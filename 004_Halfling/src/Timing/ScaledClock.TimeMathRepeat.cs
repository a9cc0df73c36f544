using Halfling.Logging;

namespace Halfling.Timing
{
    /// <summary>
    /// Derives its step from another clock's delta time, scaled, zeroed while paused and capped at
    /// the maximum.
    /// </summary>
    public class ScaledClock : Clock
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
        /// Gets this frame's delta time based on the <see cref="ScaledClock"/>'s 
        /// <see cref="Clock.ScaleFactor"/> and clamped to its <see cref="Clock.MaxDeltaTime"/>. Only up 
        /// to date after calling <see cref="Clock.Poll"/>.
        /// </summary>
        public override Time DeltaTime => _deltaTime;

        public override string GetDebugText()
        {
            return $"{GetType().Name}\n" +
                $"  time: {Time}\n";
        }

        protected override void DoPoll()
        {
            // When auto-polling, the inner clock is polled first so its delta time is current for
            // this frame.
            if (_autoPoll)
                InternalClock.Poll();

            _deltaTime = Paused ? 0 : InternalClock.DeltaTime * ScaleFactor;

            // Capping after scaling means a large scale factor still cannot exceed the maximum
            // step.
            _deltaTime = Mathx.Min(_deltaTime, MaxDeltaTime);

            _time += _deltaTime;
        }
    }
}
