using System;
using Halfling.Geometry;
using Halfling.Scene2D.Physics;

namespace Halfling.Scene2D.Networking;

/// <summary>
/// Represents a physics state. This structure is pack-able (does not use any implicit internal padding).
/// </summary>
public partial struct PhysicsState
{
    /// <summary>
    /// Constructs a new physics state.
    /// </summary>
    /// <param name="worldCenter">The center world position.</param>
    /// <param name="localCenter">The local position.</param>
    /// <param name="rotation">The rotation angle.</param>
    /// <param name="linearVelocity">The linear velocity.</param>
    /// <param name="angularVelocity">The angular velocity.</param>
    public PhysicsState(Vector2 worldCenter, Vector2 localCenter, Angle rotation, Vector2 linearVelocity, Angle angularVelocity)
    {
        WorldCenter = worldCenter;
        LocalCenter = localCenter;
        Rotation = rotation;
        LinearVelocity = linearVelocity;
        AngularVelocity = angularVelocity;
    }

    /// <summary>
    /// Constructs a new physics state based off of the current state in a physics wrapper.
    /// </summary>
    /// <param name="pw">The physics wrapper.</param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="pw">pw</paramref> is null.
    /// </exception>
    public PhysicsState(ScenePhysicsWrapper pw)
    {
        // Checked before the wrapper's body and properties are read.
        if (pw == null)
            throw new ArgumentNullException("pw");
        // The wrapper's rotation is converted into this struct's own angle type.
        WorldCenter = pw.Body.WorldCenter;
        LocalCenter = pw.Body.LocalCenter;
        Rotation = (Angle)pw.Rotation;
        LinearVelocity = pw.LinearVelocity;
        AngularVelocity = pw.AngularVelocity;
    }

    /// <summary>
    /// Gets whether this object is equal to another object.
    /// </summary>
    /// <param name="obj">The other object to compare with.</param>
    /// <returns>True if the object are equal.</returns>
    public override bool Equals(object obj)
    {
        if (obj is PhysicsState)
        {
            PhysicsState ps = (PhysicsState)obj;
            return Equals(ps);
        }
        return false;
    }

    /// <summary>
    /// Gets whether this structure is equal to another physics state.
    /// </summary>
    /// <param name="ps">The other physics state to compare with.</param>
    /// <returns>True if the physics states are equal.</returns>
    public bool Equals(PhysicsState ps)
    {
        // Exact component-wise comparison with no tolerance. Two states that differ by any
        // rounding are unequal.
        return WorldCenter.Equals(ps.WorldCenter) && LocalCenter.Equals(ps.LocalCenter) && Rotation.Equals(ps.Rotation) && LinearVelocity.Equals(ps.LinearVelocity) && AngularVelocity.Equals(ps.AngularVelocity);
    }

    /// <summary>
    /// Gets the hash-code of this physics state.
    /// </summary>
    /// <returns>The hash-code.</returns>
    public override int GetHashCode()
    {
        // Combines the same fields Equals compares, so equal states hash equally. Overflow wraps
        // under C#'s default unchecked arithmetic.
        int code = 17;
        code = code * 23 + WorldCenter.GetHashCode();
        code = code * 23 + LocalCenter.GetHashCode();
        code = code * 23 + Rotation.GetHashCode();
        code = code * 23 + LinearVelocity.GetHashCode();
        code = code * 23 + AngularVelocity.GetHashCode();
        return code;
    }

    /// <summary>
    /// Converts this physics state to a string.
    /// </summary>
    /// <returns>The string converted from this physics state.</returns>
    public override string ToString()
    {
        return $"{{WorldCenter={WorldCenter},LocalCenter={LocalCenter},Rotation={Rotation},LinearVelocity={LinearVelocity},AngularVelocity={AngularVelocity}}}";
    }

    /// <summary>
    /// Checks for equality between two physics state.
    /// </summary>
    /// <param name="ps1">The physics state on the left of the equality sign.</param>
    /// <param name="ps2">The physics state on the right of the equality sign.</param>
    /// <returns>true if <paramref name="ps1">ps1</paramref> has the same value as <paramref name="ps2">ps2</paramref>; otherwise, false.</returns>
    public static bool operator ==(PhysicsState ps1, PhysicsState ps2)
    {
        // Both operators go through Equals so that ==, != and Equals never disagree.
        return ps1.Equals(ps2);
    }

    /// <summary>
    /// Checks for inequalities between two physics state.
    /// </summary>
    /// <param name="ps1">The physics state on the left of the inequality sign.</param>
    /// <param name="ps2">The physics state on the right of the inequality sign.</param>
    /// <returns>true if <paramref name="ps1">ps1</paramref> has a different value than <paramref name="ps2">ps2</paramref>; otherwise, false.</returns>
    public static bool operator !=(PhysicsState ps1, PhysicsState ps2)
    {
        return !ps1.Equals(ps2);
    }
}
