/*
 * Read-only scene values a background reads: dim opacity, camera node and miniview flag, plus a
 * separate grid opacity.
 */
using Halfling.Scene2D;

namespace Garvetix.Backgrounds;

internal interface IBackgroundScene
{
	float BackgroundDimOpacity { get; }

    SceneNode CameraNode { get; }

    bool IsRenderingMiniview { get; }
}

internal interface IGridScene
{
	float GridOpacity { get; }
}
