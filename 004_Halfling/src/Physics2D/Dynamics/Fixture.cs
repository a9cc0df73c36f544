using System;
using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics.Contacts;

namespace Halfling.Physics2D.Dynamics;

/// <summary>
/// Attaches a shape to a body, with the material (friction, restitution) and collision filter.
/// </summary>
public class Fixture {
    public Fixture(Shape shape) {
        Shape = shape ?? throw new ArgumentNullException(nameof(shape));
        CollisionCategories = Category.Cat1;
        CollidesWith = Category.All;
        Friction = 0.2f;
    }

    /// <summary>
    /// The body this fixture is on, or null while it is on none.
    /// </summary>
    public Body Body { get; internal set; }

    public Shape Shape { get; }

    public Category CollisionCategories { get; set; }
    public Category CollidesWith { get; set; }
    public float Friction { get; set; }
    public float Restitution { get; set; }

    /// <summary>
    /// A sensor reports contacts but is never pushed by them.
    /// </summary>
    public bool IsSensor { get; set; }

    public object UserData { get; set; }

    public event OnCollisionEventHandler OnCollision;

    /// <summary>
    /// True when the world point is inside this fixture.
    /// </summary>
    public bool TestPoint(ref Vector2 point) {
        Transform xf = GetTransform();
        return Shape.TestPoint(ref xf, ref point);
    }

    /// <summary>
    /// True when the world point is inside this fixture; also gives the squared distance from the
    /// point to the fixture (zero inside) and the fixture's nearest point.
    /// </summary>
    public bool TestPoint(ref Vector2 point, out float distanceSquared, out Vector2 closestPoint) {
        Transform xf = GetTransform();
        distanceSquared = Shape.DistanceSquared(ref xf, point, out closestPoint);
        return distanceSquared == 0f;
    }

    /// <summary>
    /// Casts a world ray against this fixture.
    /// </summary>
    public bool RayCast(out RayCastOutput output, ref RayCastInput input, int childIndex) {
        Transform xf = GetTransform();
        return Shape.RayCast(out output, ref input, ref xf, childIndex);
    }

    public void GetAABB(out AABB aabb) {
        Transform xf = GetTransform();
        Shape.ComputeAABB(out aabb, ref xf, 0);
    }

    /// <summary>
    /// Whether the filters of the two fixtures let them collide.
    /// </summary>
    public bool ShouldCollide(Fixture other) {
        return (CollisionCategories & other.CollidesWith) != Category.None &&
               (other.CollisionCategories & CollidesWith) != Category.None;
    }

    public Fixture Clone() {
        var clone = new Fixture(Shape.Clone()) {
            CollisionCategories = CollisionCategories,
            CollidesWith = CollidesWith,
            Friction = Friction,
            Restitution = Restitution,
            IsSensor = IsSensor,
            UserData = UserData
        };
        return clone;
    }

    /// <summary>
    /// Asks every handler; the contact stands only if none of them refuses it.
    /// </summary>
    internal bool RaiseCollision(Fixture other, Contact contact) {
        bool accept = true;
        if (OnCollision != null)
            foreach (OnCollisionEventHandler handler in OnCollision.GetInvocationList())
                accept &= handler(this, other, contact);
        return accept;
    }

    private Transform GetTransform() => Body != null ? Body.GetTransform() : Transform.Identity;
}
