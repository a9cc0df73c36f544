/*
 * Checks time arithmetic, ordering and special values, then a clock whose time advances by a
 * scaled, capped step, stands still while paused, and completes an awaited wait once enough clock
 * time has passed.
 */
using System.Threading.Tasks;
using Halfling.Timing;
using Xunit;

namespace Tests.Engine.Timing;

public class TimeTests
{
    [Fact]
    public void Time_AddsScalesAndCompares()
    {
        // 1.5 min + 10 s - 0.5 s is 99.5 s, so halving gives 49.75, and taking it modulo 7 s
        // leaves 99.5 - 98 = 1.5.
        var t = Time.FromMinutes(1.5) + Time.FromSeconds(10) - Time.FromMilliseconds(500);
        Assert.Equal(99.5, t.Seconds, 6);
        Assert.Equal(99500, t.Milliseconds, 3);
        Assert.Equal(49.75f, (float)(t / 2f), 4);
        Assert.Equal(199f, (float)(2f * t), 4);
        Assert.Equal(1.5f, (float)(t % Time.FromSeconds(7)), 4);

        Assert.True(Time.FromSeconds(2) > Time.FromSeconds(1));
        Assert.True(Time.Zero < Time.Epsilon);
        Assert.True(Time.MaxValue < Time.PositiveInfinity);
        Assert.True(Time.NegativeInfinity < Time.MinValue);
        Assert.Equal(Time.FromSeconds(3), Halfling.Mathx.Max(Time.FromSeconds(3), Time.FromSeconds(1)));
        Assert.Equal(-1, Time.FromSeconds(1).CompareTo(Time.FromSeconds(1.5)));
    }

    [Fact]
    public void Clock_AdvancesByScaledStep_AndCompletesWaitsWhenDue()
    {
        var clock = new Clock();
        clock.SetTime(10);
        Task wait = clock.UntilElapsed(1f);

        clock.ScaleFactor = 0.5f;
        // At half scale, one second advances the clock by 0.5.
        clock.Advance(1f);
        Assert.Equal(10.5f, (float)clock.Time, 5);
        Assert.Equal(0.5f, (float)clock.DeltaTime, 5);
        Assert.False(wait.IsCompleted);

        clock.Paused = true;
        clock.Advance(5f);
        Assert.Equal(0f, (float)clock.DeltaTime);

        clock.Paused = false;
        clock.ScaleFactor = 1f;
        clock.MaxDeltaTime = 0.25f;
        // Unpaused at full scale, the two-second step is capped at 0.25, so time goes from 10.5 to
        // 10.75; the pause had left it at 10.5.
        clock.Advance(2f);
        Assert.Equal(10.75f, (float)clock.Time, 5);
        Assert.False(wait.IsCompleted);
        clock.Advance(0.25f);
        // The wait started at 10 for one second, so it completes once time reaches 11.
        Assert.True(wait.IsCompleted);
    }
}
