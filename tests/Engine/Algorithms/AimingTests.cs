using System;
using Halfling;
using Halfling.Geometry;
using Xunit;

namespace Tests.Engine.Algorithms;

public class AimingTests
{
    [Fact]
    public void ImpactTime_LeadsAMovingTarget_AndFailsWhenItCannotBeCaught()
    {
        // Target 100 away, crossing at 50/s; a 100/s shot meets it when 100^2 + (50t)^2 = (100t)^2.
        Assert.True(Halfling.Algorithms.TryComputeImpactTime(new Vector2(100, 0), new Vector2(0, 50), Vector2.Zero, Vector2.Zero, 100f, out float t));
        Assert.Equal(MathF.Sqrt(4f / 3f), t, 4);

        // The shot carries the shooter's velocity, so a target moving along with the shooter is a still one.
        Assert.True(Halfling.Algorithms.TryComputeImpactTime(new Vector2(100, 0), new Vector2(0, 50), Vector2.Zero, new Vector2(0, 50), 100f, out t));
        Assert.Equal(1f, t, 4);

        // Running away faster than the shot.
        Assert.False(Halfling.Algorithms.TryComputeImpactTime(new Vector2(100, 0), new Vector2(150, 0), Vector2.Zero, Vector2.Zero, 100f, out _));
    }

    [Fact]
    public void AimLocation_CountsTheShootersTurningAndTheDelay()
    {
        // The muzzle, 10 from the center of a body turning at 1 rad/s, moves at (0, 10): just as the
        // target does, so the aim is straight at it, whatever the delay.
        Assert.True(Halfling.Algorithms.TryComputeAimLocation(new Vector2(110, 0), new Vector2(0, 10), new Vector2(10, 0), Vector2.Zero,
            Vector2.Zero, (Angle)1f, 100f, out Vector2 aim, out float t, delay: 0.5f));
        Assert.Equal(110f, aim.X, 3);
        Assert.Equal(0f, aim.Y, 3);
        Assert.Equal(1f, t, 4);

        // A still shooter must lead by the target's travel during the delay and the flight.
        Assert.True(Halfling.Algorithms.TryComputeAimLocation(new Vector2(100, 0), new Vector2(0, 50), Vector2.Zero, Vector2.Zero,
            Vector2.Zero, (Angle)0f, 100f, out aim, out t, delay: 1f));
        Assert.Equal(50f + 50f * t, aim.Y, 3);
        Assert.Equal(100f * t, aim.Length, 2);
    }
}
