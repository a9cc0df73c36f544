using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics.Contacts;

namespace Halfling.Physics2D.Dynamics;

/// <summary>
/// Holds the bodies and steps them: forces and damping into velocities, contacts found and
/// resolved with sequential impulses, then velocities into positions.
/// </summary>
public class World {
    private readonly Dictionary<(Fixture, Fixture), Contact> _contacts = new Dictionary<(Fixture, Fixture), Contact>();
    private readonly List<Contact> _solverContacts = new List<Contact>();
    private readonly HashSet<Body> _pendingRemovals = new HashSet<Body>();
    private bool _stepping;

    public World() : this(default) { }

    public World(Vector2 gravity) {
        Gravity = gravity;
    }

    public Vector2 Gravity { get; set; }

    public List<Body> BodyList { get; } = new List<Body>();

    /// <summary>
    /// The thread that steps this world; debug builds check that steps come from it.
    /// </summary>
    public Thread PhysicsThread { get; set; }

    public Body CreateBody(Vector2 position = default, float rotation = 0f, BodyType bodyType = BodyType.Static, object userData = null) {
        var body = new Body(this, position, rotation, bodyType, userData);
        Add(body);
        return body;
    }

    public Body CreateCircle(float radius, float density, Vector2 position = default, float rotation = 0f, BodyType bodyType = BodyType.Static, object userData = null) {
        Body body = CreateBody(position, rotation, bodyType, userData);
        body.Add(new Fixture(new CircleShape(radius, density)));
        return body;
    }

    public Body CreateRectangle(float width, float height, float density, Vector2 position = default, float rotation = 0f, BodyType bodyType = BodyType.Static, object userData = null) {
        Body body = CreateBody(position, rotation, bodyType, userData);
        body.CreateRectangle(width, height, density, default);
        return body;
    }

    internal void Add(Body body) {
        body.World = this;
        BodyList.Add(body);
    }

    /// <summary>
    /// Takes a body out of the world. During a step (from a collision handler) the removal waits
    /// until the step ends.
    /// </summary>
    public void Remove(Body body) {
        if (body == null) throw new ArgumentNullException(nameof(body));
        if (_stepping)
            _pendingRemovals.Add(body);
        else
            RemoveNow(body);
    }

    /// <summary>
    /// Takes a body out of the world at the end of the current step, or at the start of the next
    /// one when no step is running.
    /// </summary>
    public void RemoveAsync(Body body) {
        if (body == null) throw new ArgumentNullException(nameof(body));
        _pendingRemovals.Add(body);
    }

    /// <summary>
    /// Advances the world by dt seconds.
    /// </summary>
    public void Step(float dt) {
        Debug.Assert(PhysicsThread == null || PhysicsThread == Thread.CurrentThread, "The world is stepped from a thread other than its PhysicsThread.");
        ProcessRemovals();
        if (dt <= 0f)
            return;

        _stepping = true;
        try {
            Body[] bodies = BodyList.ToArray();

            foreach (Body body in bodies)
                if (body.Enabled)
                    body.IntegrateVelocities(Gravity, dt);

            UpdateContacts(bodies);

            foreach (Contact contact in _solverContacts)
                contact.PrepareVelocityConstraints(dt);
            for (int i = 0; i < Settings.VelocityIterations; i++)
                foreach (Contact contact in _solverContacts)
                    contact.SolveVelocityConstraints();

            foreach (Body body in bodies) {
                if (body.Enabled)
                    body.IntegratePositions(dt);
                body.ClearForces();
            }
        }
        finally {
            _stepping = false;
        }
        ProcessRemovals();
    }

    /// <summary>
    /// Calls back for every fixture the segment from point1 to point2 crosses (thickened by
    /// <paramref name="radius"/>); the callback's result steers the cast (see
    /// <see cref="RayCastCallback"/>). Fixtures are not reported in any particular order.
    /// </summary>
    public void RayCast(RayCastCallback callback, Vector2 point1, Vector2 point2, float radius = 0f) {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        var input = new RayCastInput { Point1 = point1, Point2 = point2, MaxFraction = 1f, Radius = radius };
        foreach (Body body in BodyList.ToArray()) {
            if (!body.Enabled)
                continue;
            foreach (Fixture fixture in body.FixtureList.ToArray()) {
                if (!fixture.RayCast(out RayCastOutput output, ref input, 0))
                    continue;
                Vector2 point = point1 + (point2 - point1) * output.Fraction;
                float value = callback(fixture, point, output.Normal, output.Fraction);
                if (value == 0f)
                    return;
                if (value > 0f)
                    input.MaxFraction = MathF.Min(input.MaxFraction, value);
            }
        }
    }

    /// <summary>
    /// The nearest fixture in one of the categories that the segment from point1 to point2,
    /// thickened by <paramref name="thickness"/>, crosses and that <paramref name="accept"/> (given
    /// the fixture and the hit point) takes; null when there is none.
    /// </summary>
    /// <param name="hitPoint">Where the segment meets that fixture; point2 when nothing is hit.</param>
    public Fixture? ThickRayCastFirst(Vector2 point1, Vector2 point2, out Vector2 hitPoint, Category collisionCategories = Category.All,
        Func<Fixture, Vector2, bool>? accept = null, float thickness = 0f) {
        Fixture? found = null;
        Vector2 foundPoint = point2;
        float foundFraction = float.MaxValue;
        RayCast((fixture, point, normal, fraction) => {
            if (fraction >= foundFraction)
                return -1f;
            if ((fixture.CollisionCategories & collisionCategories) == Category.None)
                return -1f;
            if (accept != null && !accept(fixture, point))
                return -1f;
            found = fixture;
            foundPoint = point;
            foundFraction = fraction;
            // Only nearer fixtures are reported from here on.
            return fraction;
        }, point1, point2, thickness);
        hitPoint = foundPoint;
        return found;
    }

    /// <summary>
    /// Like <see cref="ThickRayCastFirst"/>, but stops at the first fixture taken, which need not
    /// be the nearest: for asking whether anything is in the way.
    /// </summary>
    public Fixture? ThickRayCastAny(Vector2 point1, Vector2 point2, out Vector2 hitPoint, Category collisionCategories = Category.All,
        Func<Fixture, Vector2, bool>? accept = null, float thickness = 0f) {
        Fixture? found = null;
        Vector2 foundPoint = point2;
        RayCast((fixture, point, normal, fraction) => {
            if ((fixture.CollisionCategories & collisionCategories) == Category.None)
                return -1f;
            if (accept != null && !accept(fixture, point))
                return -1f;
            found = fixture;
            foundPoint = point;
            return 0f;
        }, point1, point2, thickness);
        hitPoint = foundPoint;
        return found;
    }

    /// <summary>
    /// Calls back for every fixture whose box overlaps <paramref name="aabb"/> and that is in one
    /// of the categories; the query stops when the callback returns false.
    /// </summary>
    public void QueryAABB(Func<Fixture, bool> callback, ref AABB aabb, Category collisionCategories = Category.All) {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        foreach (Body body in BodyList.ToArray()) {
            if (!body.Enabled)
                continue;
            foreach (Fixture fixture in body.FixtureList.ToArray()) {
                if ((fixture.CollisionCategories & collisionCategories) == Category.None)
                    continue;
                fixture.GetAABB(out AABB fixtureAABB);
                if (AABB.TestOverlap(fixtureAABB, aabb) && !callback(fixture))
                    return;
            }
        }
    }

    internal void OnFixtureRemoved(Fixture fixture) {
        var gone = new List<(Fixture, Fixture)>();
        foreach (var key in _contacts.Keys)
            if (key.Item1 == fixture || key.Item2 == fixture)
                gone.Add(key);
        foreach (var key in gone)
            _contacts.Remove(key);
    }

    /// <summary>
    /// Finds the fixture pairs that touch now, reports the newly touching ones to their handlers
    /// and collects those to be solved.
    /// </summary>
    private void UpdateContacts(Body[] bodies) {
        var seen = new HashSet<(Fixture, Fixture)>();
        _solverContacts.Clear();

        var boxes = new AABB[bodies.Length];
        for (int i = 0; i < bodies.Length; i++)
            boxes[i] = GetBodyAABB(bodies[i]);

        for (int i = 0; i < bodies.Length; i++) {
            Body bodyA = bodies[i];
            if (!bodyA.Enabled || bodyA.FixtureList.Count == 0)
                continue;
            for (int j = i + 1; j < bodies.Length; j++) {
                Body bodyB = bodies[j];
                if (!bodyB.Enabled || bodyB.FixtureList.Count == 0)
                    continue;
                // Only a dynamic body can be pushed by a contact.
                if (bodyA.BodyType != BodyType.Dynamic && bodyB.BodyType != BodyType.Dynamic)
                    continue;
                if (!AABB.TestOverlap(boxes[i], boxes[j]))
                    continue;

                foreach (Fixture fixtureA in bodyA.FixtureList.ToArray())
                    foreach (Fixture fixtureB in bodyB.FixtureList.ToArray())
                        UpdateContact(fixtureA, fixtureB, seen);
            }
        }

        // Pairs whose boxes no longer overlap end their contact.
        var ended = new List<(Fixture, Fixture)>();
        foreach (var key in _contacts.Keys)
            if (!seen.Contains(key))
                ended.Add(key);
        foreach (var key in ended)
            _contacts.Remove(key);
    }

    private void UpdateContact(Fixture fixtureA, Fixture fixtureB, HashSet<(Fixture, Fixture)> seen) {
        // A handler earlier in this step may have taken either fixture off its body.
        if (fixtureA.Body == null || fixtureB.Body == null || !fixtureA.ShouldCollide(fixtureB))
            return;
        fixtureA.GetAABB(out AABB boxA);
        fixtureB.GetAABB(out AABB boxB);
        if (!AABB.TestOverlap(boxA, boxB))
            return;

        var key = (fixtureA, fixtureB);
        seen.Add(key);
        if (!_contacts.TryGetValue(key, out Contact contact))
            _contacts.Add(key, contact = new Contact(fixtureA, fixtureB));

        bool wasTouching = contact.IsTouching;
        bool touching = contact.Evaluate();
        contact.Enabled = true;
        if (touching && !wasTouching) {
            // Every participant is asked; any one refusing disables the contact for this step.
            bool accept = fixtureA.RaiseCollision(fixtureB, contact);
            accept &= fixtureB.RaiseCollision(fixtureA, contact);
            accept &= fixtureA.Body?.RaiseCollision(fixtureA, fixtureB, contact) ?? false;
            accept &= fixtureB.Body?.RaiseCollision(fixtureB, fixtureA, contact) ?? false;
            contact.Enabled = accept;
        }
        // A refused contact counts as not touching, so it is reported again next step.
        contact.IsTouching = touching && contact.Enabled;

        if (contact.IsTouching && !fixtureA.IsSensor && !fixtureB.IsSensor)
            _solverContacts.Add(contact);
    }

    private static AABB GetBodyAABB(Body body) {
        AABB box = default;
        for (int i = 0; i < body.FixtureList.Count; i++) {
            body.FixtureList[i].GetAABB(out AABB fixtureBox);
            box = i == 0 ? fixtureBox : AABB.Combine(box, fixtureBox);
        }
        return box;
    }

    private void ProcessRemovals() {
        if (_pendingRemovals.Count == 0)
            return;
        var bodies = new List<Body>(_pendingRemovals);
        _pendingRemovals.Clear();
        foreach (Body body in bodies)
            RemoveNow(body);
    }

    private void RemoveNow(Body body) {
        if (!BodyList.Remove(body))
            return;
        foreach (Fixture fixture in body.FixtureList)
            OnFixtureRemoved(fixture);
    }
}
