using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;

using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Colliders;

internal class PolygonCollider : BaseCollider {
    /// <summary>
    /// Unsafe.As skips the type check, so this relies on the constructor only accepting
    /// PolygonColliderRules.
    /// </summary>
    public PolygonColliderRules Rules {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get => Unsafe.As<PolygonColliderRules>(base.Rules);
    }

    private Vertices _vertices = null!;
    private float _shipScale;

    public PolygonCollider(PolygonColliderRules rules) : base(rules, true) {
    }

    /// <summary>
    /// Puts the rules' polygon, moved from part-rules space into ship space through the part's
    /// place, into the ship's physics, keyed by this component.
    /// </summary>
    protected override void AddCollider() {
        _vertices = new Vertices(Rules.Vertices.Length);
        foreach (var vertex in Rules.Vertices) {
            _vertices.Add(Part.TransformPointFromRules(vertex));
        }
        Ship.Physics.AddCustomCollider(this, _vertices, Rules.Density, CollisionCategories.GetCollisionCategoriesFor(Part.Rules), Part);
    }

    /// <summary>
    /// Whether <paramref name="shipPoint"/> lies inside the polygon (placed as in
    /// <see cref="AddCollider"/>): an edge crossing count along +X from the point is odd.
    /// </summary>
    public override bool ContainsPoint(Vector2 shipPoint) {
        bool inside = false;
        int count = Rules.Vertices.Length;
        for (int i = 0, j = count - 1; i < count; j = i++) {
            Vector2 a = Part.TransformPointFromRules(Rules.Vertices[i]);
            Vector2 b = Part.TransformPointFromRules(Rules.Vertices[j]);
            if ((a.Y > shipPoint.Y) != (b.Y > shipPoint.Y)
                && shipPoint.X < (b.X - a.X) * (shipPoint.Y - a.Y) / (b.Y - a.Y) + a.X) {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// The polygon's weight (see <see cref="PolygonColliderRules.GetWeight"/>) at the mean of its
    /// corners in ship space.
    /// </summary>
    protected override void GetMassInfo(out float mass, out Vector2 center) {
        mass = Rules.GetWeight();
        center = Vector2.Zero;
        foreach (var vertex in Rules.Vertices) {
            center += Part.TransformPointFromRules(vertex);
        }
        if (Rules.Vertices.Length > 0) {
            center /= Rules.Vertices.Length;
        }
    }

    /// <summary>
    /// Takes this collider out of the ship's physics when the component is removed.
    /// </summary>
    protected override void RemoveCollider() => Ship.Physics.RemoveCustomCollider(this);
}
