/*
 * Something a camera can focus on: a world centre, a velocity, a significance flag and a
 * scene-membership check.
 */
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras;

internal interface IFocusTarget
{
    Vector2 WorldCenter { get; }

    Vector2 WorldVelocity { get; }

    bool IsSignificant { get; }

    bool ExistsInScene(SceneRoot scene);
}
