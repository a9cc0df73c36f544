/*
 * A physics body's pose and motion, as the networker sets and diffs them.
 */
using Halfling.Geometry;

namespace Halfling.Scene2D.Networking;

public partial struct PhysicsState
{
    public Vector2 WorldCenter;
    /// <summary>
    /// Centre of mass from the body's origin; rotated, then taken from WorldCenter to place the
    /// origin.
    /// </summary>
    public Vector2 LocalCenter;
    public Angle Rotation;
    public Vector2 LinearVelocity;
    public Angle AngularVelocity;
}
