using System;
using Halfling.Geometry;
using Halfling.Scene2D.Physics;

namespace Halfling.Scene2D.Networking;

/// <summary>
/// Represents a transform state. This structure is pack-able (does not use any implicit internal padding).
/// </summary>
public partial struct TransformState
{
    /// <summary>
    /// Constructs a new transform state.
    /// </summary>
    /// <param name="location">The location.</param>
    /// <param name="rotation">The rotation angle.</param>
    /// <param name="scale">The scale.</param>
    public TransformState(Vector2 location, Angle rotation, Vector2 scale)
    {
        Location = location;
        Rotation = rotation;
        Scale = scale;
    }

    /// <summary>
    /// Constructs a new transform state based off of the current state in a scene node.
    /// </summary>
    /// <param name="node">The scene node.</param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="node">node</paramref> is null.
    /// </exception>
    public TransformState(SceneNode node)
    {
        // Checked before the node's transform is read.
        if (node == null)
            throw new ArgumentNullException("node");
        Location = node.Location;
        // The node's rotation is converted to Angle for storage.
        Rotation = (Angle)node.Rotation;
        Scale = node.Scale;
    }

    /// <summary>
    /// Gets whether this object is equal to another object.
    /// </summary>
    /// <param name="obj">The other object to compare with.</param>
    /// <returns>True if the object are equal.</returns>
    public override bool Equals(object obj)
    {
        if (obj is TransformState)
        {
            TransformState ts = (TransformState)obj;
            return Equals(ts);
        }
        return false;
    }

    /// <summary>
    /// Gets whether this structure is equal to another transform state.
    /// </summary>
    /// <param name="ts">The other transform state to compare with.</param>
    /// <returns>True if the transform states are equal.</returns>
    public bool Equals(TransformState ts)
    {
        // Exact comparison with no tolerance.
        return Location.Equals(ts.Location) && Rotation.Equals(ts.Rotation) && Scale.Equals(ts.Scale);
    }

    /// <summary>
    /// Gets the hash-code of this transform state.
    /// </summary>
    /// <returns>The hash-code.</returns>
    public override int GetHashCode()
    {
        // Uses the same fields as Equals, so equal states hash equally. Overflow wraps under
        // unchecked arithmetic.
        int code = 17;
        code = code * 23 + Location.GetHashCode();
        code = code * 23 + Rotation.GetHashCode();
        code = code * 23 + Scale.GetHashCode();
        return code;
    }

    /// <summary>
    /// Converts this transform state to a string.
    /// </summary>
    /// <returns>The string converted from this transform state.</returns>
    public override string ToString()
    {
        return $"{{Location={Location},Rotation={Rotation},Scale={Scale}}}";
    }

    /// <summary>
    /// Checks for equality between two transform state.
    /// </summary>
    /// <param name="ts1">The transform state on the left of the equality sign.</param>
    /// <param name="ts2">The transform state on the right of the equality sign.</param>
    /// <returns>true if <paramref name="ts1">ts1</paramref> has the same value as <paramref name="ts2">ts2</paramref>; otherwise, false.</returns>
    public static bool operator ==(TransformState ts1, TransformState ts2)
    {
        // Delegates to Equals so == and Equals agree.
        return ts1.Equals(ts2);
    }

    /// <summary>
    /// Checks for inequalities between two transform state.
    /// </summary>
    /// <param name="ts1">The transform state on the left of the inequality sign.</param>
    /// <param name="ts2">The transform state on the right of the inequality sign.</param>
    /// <returns>true if <paramref name="ts1">ts1</paramref> has a different value than <paramref name="ts2">ts2</paramref>; otherwise, false.</returns>
    public static bool operator !=(TransformState ts1, TransformState ts2)
    {
        return !ts1.Equals(ts2);
    }
}
