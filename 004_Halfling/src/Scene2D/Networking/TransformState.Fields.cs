/*
 * A networked transform: location, rotation and scale, diffed part by part.
 */
using Halfling.Geometry;

namespace Halfling.Scene2D.Networking;

public partial struct TransformState
{
    public Vector2 Location;
    public Angle Rotation;
    public Vector2 Scale;
}
