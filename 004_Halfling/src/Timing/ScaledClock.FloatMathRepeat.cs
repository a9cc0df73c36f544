/*
 * Derives scaled time from another clock: each DoPoll optionally polls InternalClock, scales its
 * DeltaTime, caps the result at MaxDeltaTime and adds it to Time.
 */
namespace Halfling.Timing
{
    public class ScaledClock : Clock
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

        //---------- Implementation ----------

        public override string GetDebugText()
        {
            return $"{GetType().Name}\n" +
                   $"  time: {Time}\n"
                   ;
        }

        protected override void DoPoll()
        {
            // With auto-polling off, this reads whatever DeltaTime InternalClock last produced.
            if (_autoPoll)
            {
                InternalClock.Poll();
            }

            // An inner step of 0.02 with ScaleFactor 0.5 gives 0.01; Paused gives 0 regardless of
            // the inner step.
            _deltaTime = (Time)(Paused ? 0f : (float)InternalClock.DeltaTime * ScaleFactor);
            _deltaTime = (Time)Mathx.Min((float)_deltaTime, (float)MaxDeltaTime);
            _time += _deltaTime;
        }
    }
}
