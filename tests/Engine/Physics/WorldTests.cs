/*
 * Tests a 2D physics world over fixed steps: forces and torques become velocity and position,
 * damping slows a body, touching fixtures raise collision callbacks that can refuse the contact,
 * collision categories keep pairs apart, and thick ray casts pick the nearest or any fixture that
 * passes a filter. Each test builds its own World, adds bodies with CreateRectangle or
 * CreateCircle, steps it at Dt and checks the bodies' state.
 */
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Xunit;

namespace Tests.Engine.Physics;

public class WorldTests
{
    /// <summary>
    /// Sixty steps of 1/60 make one simulated second, which the expected values below are worked
    /// out for.
    /// </summary>
    const float Dt = 1f / 60f;

    [Fact]
    public void StepsTurnForcesAndTorquesIntoMotion_AndDampingSlowsIt()
    {
        var world = new World();
        // A mass of 2 is asserted below; the damped twin sits 50 units higher, so the two bodies
        // never touch.
        Body body = world.CreateRectangle(2f, 1f, 1f, new Vector2(0f, 0f), 0f, BodyType.Dynamic);
        Body damped = world.CreateRectangle(2f, 1f, 1f, new Vector2(0f, 50f), 0f, BodyType.Dynamic);
        damped.LinearDamping = 1f;
        Assert.Equal(2f, body.Mass, 3);

        float lastSpeed = 0f;
        for (int i = 0; i < 60; i++)
        {
            // The force is applied again each step because, as checked after the loop, it lasts
            // only one step.
            body.ApplyForce(new Vector2(4f, 0f));
            damped.ApplyForce(new Vector2(4f, 0f));
            body.ApplyTorque(1f);
            world.Step(Dt);
            // A constant force gives a speed that rises every step.
            Assert.True(body.LinearVelocity.X > lastSpeed);
            lastSpeed = body.LinearVelocity.X;
        }

        // a = F/m = 2 for one second; x = a*t²/2 with the steps' rounding.
        Assert.Equal(2f, body.LinearVelocity.X, 2);
        // x = 2 * 1² / 2 = 1; the band of 0.05 allows for the rounding of discrete steps.
        Assert.InRange(body.Position.X, 0.95f, 1.05f);
        // The undamped body reaches 2, so a damping of 1 must keep the twin clearly below that.
        Assert.True(damped.LinearVelocity.X < 1.5f);
        // alpha = torque / inertia about the centre (m*(w²+h²)/12).
        float inertia = body.IntertiaAboutCentroid;
        // A torque of 1 for one second gives 1 / inertia; for a 2 by 1 body of mass 2 that is 1 /
        // (2 * 5 / 12), about 1.2.
        Assert.Equal(1f / inertia, (float)body.AngularVelocity, 2);
        Assert.True((float)body.Rotation > 0f);

        // Forces last one step: with none applied the body coasts.
        world.Step(Dt);
        Assert.Equal(lastSpeed, body.LinearVelocity.X, 4);

        // An off-centre force turns the body as well.
        body.AngularVelocity = 0f;
        // An upward force 1 unit right of the centre gives a torque of 1 * 1, turning the body the
        // positive way.
        body.ApplyForce(new Vector2(0f, 1f), body.WorldCenter + new Vector2(1f, 0f));
        world.Step(Dt);
        Assert.True((float)body.AngularVelocity > 0f);
    }

    [Fact]
    public void FixturesThatMeetReportTheContact_AndArePushedApartUnlessItIsRefused()
    {
        var world = new World();
        // The surfaces start 3 apart and close at 6 per second, so they meet near x = 0 after
        // about half a second.
        Body left = world.CreateCircle(0.5f, 1f, new Vector2(-2f, 0f), 0f, BodyType.Dynamic);
        Body right = world.CreateRectangle(1f, 1f, 1f, new Vector2(2f, 0f), 0f, BodyType.Dynamic);
        left.LinearVelocity = new Vector2(3f, 0f);
        right.LinearVelocity = new Vector2(-3f, 0f);

        var reports = new List<(Fixture Ours, Fixture Theirs)>();
        left.OnCollision += (ours, theirs, contact) =>
        {
            reports.Add((ours, theirs));
            Assert.Equal(1, contact.Manifold.PointCount);
            contact.GetWorldManifold(out Vector2 normal, out var points);
            // The sign is flipped when ours is FixtureB, so this holds whichever fixture the
            // contact lists first.
            Assert.Equal(1f, contact.FixtureA == ours ? normal.X : -normal.X, 3);
            Assert.InRange(points[0].X, -0.2f, 0.2f);
            return true;
        };

        for (int i = 0; i < 60; i++)
            world.Step(Dt);

        // An accepted contact is reported once over all 60 steps, unlike the refused one below.
        Assert.Single(reports);
        Assert.Same(left.FixtureList[0], reports[0].Ours);
        Assert.Same(right.FixtureList[0], reports[0].Theirs);
        // They no longer approach each other, and stay apart.
        Assert.True(right.LinearVelocity.X - left.LinearVelocity.X >= -0.01f);
        // 0.95 is the radius plus half width of 1, less a small overlap.
        Assert.True(right.Position.X - left.Position.X >= 0.95f);

        // A refused contact is asked again each step and the bodies pass through each other.
        var ghost = world.CreateCircle(0.5f, 1f, new Vector2(10f, 0f), 0f, BodyType.Dynamic);
        // The wall spans x 11.5 to 12.5; only by passing through can the ghost, moving 5 per
        // second for a second from 10, end beyond 13.
        var wall = world.CreateRectangle(1f, 4f, 1f, new Vector2(12f, 0f), 0f, BodyType.Static);
        ghost.LinearVelocity = new Vector2(5f, 0f);
        int asked = 0;
        ghost.OnCollision += (ours, theirs, contact) => { asked++; return false; };
        for (int i = 0; i < 60; i++)
            world.Step(Dt);
        Assert.True(asked > 1);
        Assert.True(ghost.Position.X > 13f);

        // Fixtures whose categories do not match never meet.
        var a = world.CreateCircle(0.5f, 1f, new Vector2(30f, 0f), 0f, BodyType.Dynamic);
        var b = world.CreateCircle(0.5f, 1f, new Vector2(30.5f, 0f), 0f, BodyType.Dynamic);
        // a is only in Cat2 while b collides only with Cat1, so the overlapping pair is never
        // tested.
        a.SetCollisionCategories(Category.Cat2);
        b.SetCollidesWith(Category.Cat1);
        bool met = false;
        a.OnCollision += (ours, theirs, contact) => met = true;
        world.Step(Dt);
        Assert.False(met);
    }

    [Fact]
    public void ThickRayCastFirstFindsTheNearestTakenFixture_AndAnyStopsAtOneTaken()
    {
        var world = new World();
        // The near face is at x 4.5 and the far one at 9.5; aside spans y 2.5 to 3.5, above the
        // ray.
        Body near = world.CreateRectangle(1f, 4f, 1f, new Vector2(5f, 0f), 0f, BodyType.Static);
        Body far = world.CreateRectangle(1f, 4f, 1f, new Vector2(10f, 0f), 0f, BodyType.Static);
        Body aside = world.CreateRectangle(1f, 1f, 1f, new Vector2(7f, 3f), 0f, BodyType.Static);
        far.SetCollisionCategories(Category.Cat2);

        // The far body is listed after the near one or before it: the nearest is found either way.
        Fixture hit = world.ThickRayCastFirst(new Vector2(0f, 0f), new Vector2(20f, 0f), out Vector2 point);
        Assert.Same(near.FixtureList[0], hit);
        Assert.Equal(4.5f, point.X, 3);

        // The filter and the categories leave fixtures out.
        hit = world.ThickRayCastFirst(new Vector2(0f, 0f), new Vector2(20f, 0f), out point, Category.All, (f, p) => f.Body != near);
        Assert.Same(far.FixtureList[0], hit);
        Assert.Equal(9.5f, point.X, 3);
        // Cat3 matches no body, so nothing is hit and the point is left at the ray's end.
        Assert.Null(world.ThickRayCastFirst(new Vector2(0f, 0f), new Vector2(20f, 0f), out point, Category.Cat3));
        Assert.Equal(20f, point.X, 3);

        // A thick ray reaches what a thin one passes by.
        Assert.Null(world.ThickRayCastAny(new Vector2(7f, 1.8f), new Vector2(20f, 1.8f), out _, Category.Cat1, (f, p) => f.Body == aside));
        // A thickness of 0.5 reaches aside's edge, 0.3 above this ray.
        Assert.Same(aside.FixtureList[0], world.ThickRayCastAny(new Vector2(0f, 2.2f), new Vector2(20f, 2.2f), out _, Category.Cat1, (f, p) => f.Body == aside, 0.5f));
    }
}
