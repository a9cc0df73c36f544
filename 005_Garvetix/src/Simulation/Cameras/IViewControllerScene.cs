/*
 * Scene data a view controller reads: the game, the world mouse location, the viewport and the
 * zoom sound volume.
 */
using Garvetix.Game;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras;

internal interface IViewControllerScene
{
    GameRoot Game { get; }

    Vector2 WorldMouseLoc { get; }

    SceneViewport Viewport { get; }

    float ZoomSoundVolume { get; }
}
