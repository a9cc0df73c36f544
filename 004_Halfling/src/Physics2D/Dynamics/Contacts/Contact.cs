using System;
using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Common;

namespace Halfling.Physics2D.Dynamics.Contacts;

/// <summary>
/// Two fixtures whose boxes overlap. While <see cref="IsTouching"/> the world pushes them apart
/// along the manifold normal, with the mixed friction and restitution of the two fixtures.
/// </summary>
public class Contact {
    private readonly SolverPoint[] _points = new SolverPoint[2];

    internal Contact(Fixture fixtureA, Fixture fixtureB) {
        FixtureA = fixtureA;
        FixtureB = fixtureB;
        Friction = Settings.MixFriction(fixtureA.Friction, fixtureB.Friction);
        Restitution = Settings.MixRestitution(fixtureA.Restitution, fixtureB.Restitution);
        Enabled = true;
    }

    public Fixture FixtureA { get; }
    public Fixture FixtureB { get; }

    /// <summary>
    /// The contact points found in the last step, in world coordinates, the normal pointing from
    /// fixture A to fixture B.
    /// </summary>
    public Manifold Manifold;

    public bool IsTouching { get; internal set; }

    /// <summary>
    /// False when a collision handler refused the contact in this step.
    /// </summary>
    public bool Enabled { get; set; }

    public float Friction { get; set; }
    public float Restitution { get; set; }

    /// <summary>
    /// The world normal (from fixture A to fixture B) and the world contact points; only the first
    /// Manifold.PointCount points are set.
    /// </summary>
    public void GetWorldManifold(out Vector2 normal, out FixedArray2<Vector2> points) {
        normal = Manifold.Normal;
        points = Manifold.Points;
    }

    /// <summary>
    /// Recomputes the manifold; returns whether the fixtures touch.
    /// </summary>
    internal bool Evaluate() {
        Transform xfA = FixtureA.Body.GetTransform();
        Transform xfB = FixtureB.Body.GetTransform();
        Narrowphase.Collide(out Manifold, FixtureA.Shape, ref xfA, FixtureB.Shape, ref xfB);
        return Manifold.PointCount > 0;
    }

    /// <summary>
    /// Works out, for each point, the effective masses and the velocity the solver aims for: the
    /// bounce from restitution, or the push that removes part of the overlap.
    /// </summary>
    internal void PrepareVelocityConstraints(float dt) {
        Body bodyA = FixtureA.Body, bodyB = FixtureB.Body;
        Vector2 n = Manifold.Normal;
        Vector2 t = new Vector2(n.Y, -n.X);

        for (int i = 0; i < Manifold.PointCount; i++) {
            ref SolverPoint sp = ref _points[i];
            Vector2 p = Manifold.Points[i];
            sp.RA = p - bodyA.WorldCenter;
            sp.RB = p - bodyB.WorldCenter;

            float rnA = MathUtils.Cross(sp.RA, n), rnB = MathUtils.Cross(sp.RB, n);
            float kNormal = bodyA.InvMass + bodyB.InvMass + bodyA.InvI * rnA * rnA + bodyB.InvI * rnB * rnB;
            sp.NormalMass = kNormal > 0f ? 1f / kNormal : 0f;

            float rtA = MathUtils.Cross(sp.RA, t), rtB = MathUtils.Cross(sp.RB, t);
            float kTangent = bodyA.InvMass + bodyB.InvMass + bodyA.InvI * rtA * rtA + bodyB.InvI * rtB * rtB;
            sp.TangentMass = kTangent > 0f ? 1f / kTangent : 0f;

            sp.NormalImpulse = 0f;
            sp.TangentImpulse = 0f;

            // Approaching faster than the threshold bounces back by the restitution.
            float vn = MathUtils.Dot(n, RelativeVelocity(bodyA, bodyB, ref sp));
            float bias = vn < -Settings.VelocityThreshold ? -Restitution * vn : 0f;

            // Overlap beyond the slop is removed a Baumgarte fraction per step.
            float correction = MathF.Min(Settings.Baumgarte * MathF.Max(0f, -Manifold.Separations[i] - Settings.LinearSlop), Settings.MaxLinearCorrection);
            sp.VelocityBias = MathF.Max(bias, correction / dt);
        }
    }

    /// <summary>
    /// One pass of sequential impulses: friction first, then the non-penetration impulse. The
    /// accumulated impulses are clamped, so the bodies are never pulled together.
    /// </summary>
    internal void SolveVelocityConstraints() {
        Body bodyA = FixtureA.Body, bodyB = FixtureB.Body;
        Vector2 n = Manifold.Normal;
        Vector2 t = new Vector2(n.Y, -n.X);

        for (int i = 0; i < Manifold.PointCount; i++) {
            ref SolverPoint sp = ref _points[i];
            float vt = MathUtils.Dot(t, RelativeVelocity(bodyA, bodyB, ref sp));
            float maxFriction = Friction * sp.NormalImpulse;
            float newImpulse = Math.Clamp(sp.TangentImpulse - sp.TangentMass * vt, -maxFriction, maxFriction);
            ApplyImpulse(bodyA, bodyB, ref sp, (newImpulse - sp.TangentImpulse) * t);
            sp.TangentImpulse = newImpulse;
        }

        for (int i = 0; i < Manifold.PointCount; i++) {
            ref SolverPoint sp = ref _points[i];
            float vn = MathUtils.Dot(n, RelativeVelocity(bodyA, bodyB, ref sp));
            float newImpulse = MathF.Max(sp.NormalImpulse - sp.NormalMass * (vn - sp.VelocityBias), 0f);
            ApplyImpulse(bodyA, bodyB, ref sp, (newImpulse - sp.NormalImpulse) * n);
            sp.NormalImpulse = newImpulse;
        }
    }

    private static Vector2 RelativeVelocity(Body bodyA, Body bodyB, ref SolverPoint sp) {
        return bodyB.LinearVelocityInternal + MathUtils.Cross(bodyB.AngularVelocityInternal, sp.RB)
             - bodyA.LinearVelocityInternal - MathUtils.Cross(bodyA.AngularVelocityInternal, sp.RA);
    }

    private static void ApplyImpulse(Body bodyA, Body bodyB, ref SolverPoint sp, Vector2 impulse) {
        bodyA.LinearVelocityInternal -= bodyA.InvMass * impulse;
        bodyA.AngularVelocityInternal -= bodyA.InvI * MathUtils.Cross(sp.RA, impulse);
        bodyB.LinearVelocityInternal += bodyB.InvMass * impulse;
        bodyB.AngularVelocityInternal += bodyB.InvI * MathUtils.Cross(sp.RB, impulse);
    }

    private struct SolverPoint {
        public Vector2 RA;
        public Vector2 RB;
        public float NormalMass;
        public float TangentMass;
        public float NormalImpulse;
        public float TangentImpulse;
        public float VelocityBias;
    }
}
