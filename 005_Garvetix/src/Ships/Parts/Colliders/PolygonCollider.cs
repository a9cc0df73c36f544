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
    /// Takes this collider out of the ship's physics when the component is removed.
    /// </summary>
    protected override void RemoveCollider() => Ship.Physics.RemoveCustomCollider(this);
}
