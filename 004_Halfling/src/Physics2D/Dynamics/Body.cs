using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics.Contacts;

namespace Halfling.Physics2D.Dynamics;

/// <summary>
/// A rigid body: a placement in the world, velocities, mass from its fixtures, and the forces
/// gathered for the next step.
/// </summary>
public class Body {
    private BodyType _bodyType;
    private Transform _xf;
    private float _angle;
    private Vector2 _localCenter;
    private Vector2 _worldCenter;
    private Vector2 _force;
    private float _torque;
    private float _mass;
    private float _inertia;

    internal Vector2 LinearVelocityInternal;
    internal float AngularVelocityInternal;
    internal float InvMass;
    internal float InvI;

    internal Body(World world, Vector2 position, float rotation, BodyType bodyType, object userData) {
        World = world;
        _xf = new Transform(position, rotation);
        _angle = rotation;
        _worldCenter = position;
        UserData = userData;
        Enabled = true;
        SleepingAllowed = true;
        AutoResetMassData = true;
        BodyType = bodyType;
    }

    public World World { get; internal set; }

    public List<Fixture> FixtureList { get; } = new List<Fixture>();

    public BodyType BodyType {
        get => _bodyType;
        set {
            _bodyType = value;
            // Static bodies never move, so they keep no velocity or pending force.
            if (value == BodyType.Static) {
                LinearVelocityInternal = default;
                AngularVelocityInternal = 0f;
            }
            _force = default;
            _torque = 0f;
            ResetMassData();
        }
    }

    public bool IsStatic {
        get => _bodyType == BodyType.Static;
        set => BodyType = value ? BodyType.Static : BodyType.Dynamic;
    }

    /// <summary>
    /// A disabled body is left out of stepping, contacts, ray casts and queries.
    /// </summary>
    public bool Enabled { get; set; }

    public bool IsBullet { get; set; }
    public float CCDThresholdVelocity { get; set; }
    public bool SleepingAllowed { get; set; }
    public bool UseWholeBodyBroadPhase { get; set; }

    /// <summary>
    /// Whether adding or removing a fixture recomputes the mass at once. When false, the caller
    /// calls <see cref="ResetMassData()"/> after a batch of changes.
    /// </summary>
    public bool AutoResetMassData { get; set; }

    public object UserData { get; set; }

    /// <summary>
    /// Velocity lost per second, as a fraction: each step the velocity is divided by
    /// (1 + dt * LinearDamping).
    /// </summary>
    public float LinearDamping { get; set; }
    public float AngularDamping { get; set; }

    /// <summary>
    /// The velocity that linear damping slows the body toward (its frame of reference); zero by
    /// default.
    /// </summary>
    public Vector2 LinearDampingRelativeToVelocity { get; set; }

    /// <summary>
    /// The world position of the body's origin.
    /// </summary>
    public Vector2 Position {
        get => _xf.Position;
        set {
            _xf.Position = value;
            _worldCenter = _xf.Apply(_localCenter);
        }
    }

    public Direction Rotation {
        get => (Direction)_angle;
        set {
            _angle = value;
            _xf.Rotation = new Rot(_angle);
            _worldCenter = _xf.Apply(_localCenter);
        }
    }

    public Vector2 LinearVelocity {
        get => LinearVelocityInternal;
        set {
            if (_bodyType != BodyType.Static)
                LinearVelocityInternal = value;
        }
    }

    public Angle AngularVelocity {
        get => AngularVelocityInternal;
        set {
            if (_bodyType != BodyType.Static)
                AngularVelocityInternal = value;
        }
    }

    /// <summary>
    /// The change of velocity per second that forces, gravity and damping gave in the last step.
    /// </summary>
    public Vector2 LinearAcceleration { get; internal set; }
    public Angle AngularAcceleration { get; internal set; }

    /// <summary>
    /// The force and torque gathered since the last step.
    /// </summary>
    public Vector2 Force => _force;
    public float Torque => _torque;

    public float Mass => _mass;

    /// <summary>
    /// The rotational inertia about the body's origin.
    /// </summary>
    public float Inertia => _inertia + _mass * MathUtils.LengthSquared(_localCenter);

    /// <summary>
    /// The rotational inertia about the centre of mass, which is what torques turn against.
    /// </summary>
    public float IntertiaAboutCentroid => _inertia;

    public Vector2 LocalCenter => _localCenter;
    public Vector2 WorldCenter => _worldCenter;

    /// <summary>
    /// Raised when one of this body's fixtures starts touching another; see
    /// <see cref="OnCollisionEventHandler"/>.
    /// </summary>
    public event OnCollisionEventHandler OnCollision;

    public Fixture Add(Fixture fixture) {
        if (fixture == null) throw new ArgumentNullException(nameof(fixture));
        if (fixture.Body != null) throw new InvalidOperationException("The fixture is already on a body.");
        fixture.Body = this;
        FixtureList.Add(fixture);
        if (AutoResetMassData)
            ResetMassData();
        return fixture;
    }

    public void Remove(Fixture fixture) {
        if (fixture == null) throw new ArgumentNullException(nameof(fixture));
        if (fixture.Body != this) throw new InvalidOperationException("The fixture is not on this body.");
        FixtureList.Remove(fixture);
        fixture.Body = null;
        World?.OnFixtureRemoved(fixture);
        if (AutoResetMassData)
            ResetMassData();
    }

    /// <summary>
    /// Adds a width by height box fixture centred on <paramref name="offset"/> (body coordinates).
    /// </summary>
    public Fixture CreateRectangle(float width, float height, float density, Vector2 offset) {
        return Add(new Fixture(PolygonShape.CreateRectangle(width, height, density, offset)));
    }

    /// <summary>
    /// Recomputes mass, centre of mass and rotational inertia from the fixtures.
    /// </summary>
    public void ResetMassData() => ResetMassData(1f, 1f);

    /// <summary>
    /// Recomputes the mass data from the fixtures, then scales the mass and the rotational
    /// inertia by the given factors.
    /// </summary>
    public void ResetMassData(float massFactor, float inertiaFactor) {
        _mass = 0f;
        _inertia = 0f;
        InvMass = 0f;
        InvI = 0f;
        _localCenter = default;

        // Static and kinematic bodies are not moved by forces or contacts: no mass.
        if (_bodyType != BodyType.Dynamic) {
            _worldCenter = _xf.Position;
            return;
        }

        Vector2 center = default;
        float inertiaAboutOrigin = 0f;
        foreach (Fixture fixture in FixtureList) {
            MassData md = fixture.Shape.MassData;
            _mass += md.Mass;
            center += md.Mass * md.Centroid;
            inertiaAboutOrigin += md.Inertia;
        }

        if (_mass > 0f) {
            center *= 1f / _mass;
            _localCenter = center;
            // The inertia of the shapes is about the origin; the parallel axis theorem moves it
            // to the centre of mass.
            _inertia = inertiaAboutOrigin - _mass * MathUtils.LengthSquared(center);
            _mass *= massFactor;
            _inertia *= inertiaFactor;
        }
        else {
            // A dynamic body always has some mass.
            _mass = 1f;
        }

        InvMass = 1f / _mass;
        InvI = _inertia > 0f ? 1f / _inertia : 0f;
        _worldCenter = _xf.Apply(_localCenter);
    }

    /// <summary>
    /// Adds a force (in world units) acting on the centre of mass until the next step.
    /// </summary>
    public void ApplyForce(Vector2 force) => ApplyForce(force, _worldCenter);

    /// <summary>
    /// Adds a force acting at a world point: off the centre of mass it turns the body as well.
    /// </summary>
    public void ApplyForce(Vector2 force, Vector2 point) {
        if (_bodyType != BodyType.Dynamic)
            return;
        _force += force;
        _torque += MathUtils.Cross(point - _worldCenter, force);
    }

    public void ApplyTorque(float torque) {
        if (_bodyType != BodyType.Dynamic)
            return;
        _torque += torque;
    }

    /// <summary>
    /// Changes the velocity at once by impulse / mass.
    /// </summary>
    public void ApplyLinearImpulse(Vector2 impulse) => ApplyLinearImpulse(impulse, _worldCenter);

    public void ApplyLinearImpulse(Vector2 impulse, Vector2 point) {
        if (_bodyType != BodyType.Dynamic)
            return;
        LinearVelocityInternal += InvMass * impulse;
        AngularVelocityInternal += InvI * MathUtils.Cross(point - _worldCenter, impulse);
    }

    public void ApplyAngularImpulse(float impulse) {
        if (_bodyType != BodyType.Dynamic)
            return;
        AngularVelocityInternal += InvI * impulse;
    }

    public Vector2 GetWorldPoint(Vector2 localPoint) => _xf.Apply(localPoint);
    public Vector2 GetLocalPoint(Vector2 worldPoint) => _xf.ApplyInverse(worldPoint);
    public Vector2 GetWorldVector(Vector2 localVector) => _xf.Rotation.Apply(localVector);
    public Vector2 GetLocalVector(Vector2 worldVector) => _xf.Rotation.ApplyInverse(worldVector);

    /// <summary>
    /// The velocity of the body's material at a world point: the linear velocity plus what the
    /// turning adds there.
    /// </summary>
    public Vector2 GetLinearVelocityFromWorldPoint(Vector2 worldPoint) {
        return LinearVelocityInternal + MathUtils.Cross(AngularVelocityInternal, worldPoint - _worldCenter);
    }

    public Vector2 GetLinearVelocityFromLocalPoint(Vector2 localPoint) {
        return GetLinearVelocityFromWorldPoint(GetWorldPoint(localPoint));
    }

    public void SetCollisionCategories(Category categories) {
        foreach (Fixture fixture in FixtureList)
            fixture.CollisionCategories = categories;
    }

    public void SetCollidesWith(Category categories) {
        foreach (Fixture fixture in FixtureList)
            fixture.CollidesWith = categories;
    }

    public void SetFriction(float friction) {
        foreach (Fixture fixture in FixtureList)
            fixture.Friction = friction;
    }

    public void SetRestitution(float restitution) {
        foreach (Fixture fixture in FixtureList)
            fixture.Restitution = restitution;
    }

    /// <summary>
    /// Casts a ray given in body coordinates against this body's fixtures whose categories match,
    /// and returns the nearest fixture that the condition (if any) accepts, or null. The hit
    /// point and normal are in body coordinates too.
    /// </summary>
    public Fixture RayCastFirst(Vector2 start, Vector2 end, out Vector2 hitPoint, out Vector2 normal, Category collisionCategories, float thickness, Func<Fixture, Vector2, bool> condition) {
        var input = new RayCastInput { Point1 = start, Point2 = end, MaxFraction = 1f, Radius = thickness };
        Transform identity = Transform.Identity;
        Fixture hit = null;
        hitPoint = default;
        normal = default;
        foreach (Fixture fixture in FixtureList) {
            if ((fixture.CollisionCategories & collisionCategories) == Category.None)
                continue;
            if (!fixture.Shape.RayCast(out RayCastOutput output, ref input, ref identity, 0))
                continue;
            Vector2 point = start + (end - start) * output.Fraction;
            if (condition != null && !condition(fixture, point))
                continue;
            // Later fixtures must be hit nearer than this one.
            input.MaxFraction = output.Fraction;
            hit = fixture;
            hitPoint = point;
            normal = output.Normal;
        }
        return hit;
    }

    /// <summary>
    /// A copy of this body, its fixtures and its state, added to <paramref name="world"/> (or to
    /// this body's world when null).
    /// </summary>
    public Body DeepClone(World world) {
        world ??= World;
        var clone = new Body(world, _xf.Position, _angle, _bodyType, UserData) {
            Enabled = Enabled,
            IsBullet = IsBullet,
            CCDThresholdVelocity = CCDThresholdVelocity,
            SleepingAllowed = SleepingAllowed,
            UseWholeBodyBroadPhase = UseWholeBodyBroadPhase,
            LinearDamping = LinearDamping,
            AngularDamping = AngularDamping,
            LinearDampingRelativeToVelocity = LinearDampingRelativeToVelocity,
            AutoResetMassData = false
        };
        foreach (Fixture fixture in FixtureList)
            clone.Add(fixture.Clone());
        clone.AutoResetMassData = AutoResetMassData;
        // The mass is copied as it stands, including any factors it was reset with.
        clone._mass = _mass;
        clone._inertia = _inertia;
        clone.InvMass = InvMass;
        clone.InvI = InvI;
        clone._localCenter = _localCenter;
        clone._worldCenter = _worldCenter;
        clone.LinearVelocityInternal = LinearVelocityInternal;
        clone.AngularVelocityInternal = AngularVelocityInternal;
        world.Add(clone);
        return clone;
    }

    internal Transform GetTransform() => _xf;

    /// <summary>
    /// Gathers gravity, forces and damping into the velocities for one step.
    /// </summary>
    internal void IntegrateVelocities(Vector2 gravity, float dt) {
        if (_bodyType != BodyType.Dynamic)
            return;
        Vector2 v0 = LinearVelocityInternal;
        float w0 = AngularVelocityInternal;

        Vector2 v = v0 + dt * (gravity + InvMass * _force);
        float w = w0 + dt * InvI * _torque;

        // Damping slows the velocity toward the frame of reference: v' = ref + (v - ref) / (1 + dt*d).
        Vector2 reference = LinearDampingRelativeToVelocity;
        v = reference + (v - reference) * (1f / (1f + dt * LinearDamping));
        w *= 1f / (1f + dt * AngularDamping);

        LinearVelocityInternal = v;
        AngularVelocityInternal = w;
        LinearAcceleration = (v - v0) * (1f / dt);
        AngularAcceleration = (w - w0) / dt;
    }

    /// <summary>
    /// Moves the body by its velocities for one step.
    /// </summary>
    internal void IntegratePositions(float dt) {
        if (_bodyType == BodyType.Static)
            return;

        // Very large moves in one step are cut down to keep the solver stable.
        Vector2 translation = dt * LinearVelocityInternal;
        if (MathUtils.LengthSquared(translation) > Settings.MaxTranslationSquared)
            LinearVelocityInternal *= Settings.MaxTranslation / MathUtils.Length(translation);
        float rotation = dt * AngularVelocityInternal;
        if (rotation * rotation > Settings.MaxRotationSquared)
            AngularVelocityInternal *= Settings.MaxRotation / MathF.Abs(rotation);

        _worldCenter += dt * LinearVelocityInternal;
        _angle += dt * AngularVelocityInternal;
        _xf.Rotation = new Rot(_angle);
        _xf.Position = _worldCenter - _xf.Rotation.Apply(_localCenter);
    }

    internal void ClearForces() {
        _force = default;
        _torque = 0f;
    }

    internal bool RaiseCollision(Fixture ourFixture, Fixture theirFixture, Contact contact) {
        bool accept = true;
        if (OnCollision != null)
            foreach (OnCollisionEventHandler handler in OnCollision.GetInvocationList())
                accept &= handler(ourFixture, theirFixture, contact);
        return accept;
    }
}
