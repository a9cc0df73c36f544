/*
 * Tick reports when a delay has passed. The first call after construction or Reset only records
 * the time, one tick fires after InitialInterval, and later ticks fire every RepeatInterval.
 */
namespace Halfling.Timing;



public class Repeater
{
    public Time InitialInterval { get; set; }
    public Time RepeatInterval { get; set; }



    private Time _lastTime = default;
    private bool _doReset = true;
    private bool _initTick = true;

    public Repeater(Time initInterval, Time repeatInterval)
    {
        InitialInterval = initInterval;
        RepeatInterval = repeatInterval;
    }

    public bool Tick(Time time)
    {
        if (_doReset)
        {
            _lastTime = time;
            _doReset = false;
            return false;
        }

        if (_initTick)
        {
            if (time >= _lastTime + InitialInterval)
            {
                _lastTime = time;
                _initTick = false;
                return true;
            }
            return false;
        }

        // Measured from the last firing, so a late call pushes later ticks back: with
        // RepeatInterval 1 and a firing at 2.0, a call at 3.4 fires, and the next tick needs 4.4.
        if (time >= _lastTime + RepeatInterval)
        {
            _lastTime = time;
            return true;
        }
        return false;
    }

    public void Reset()
    {
        _doReset = true;
        _initTick = true;
        _lastTime = Time.Zero;
    }
}
