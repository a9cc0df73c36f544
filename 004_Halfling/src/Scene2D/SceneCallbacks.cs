using System.IO;
using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling.Scene2D
{
    /// <summary>
    /// A one-time callback run around a scene draw.
    /// </summary>
    public delegate void SceneDrawCallback(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect, object? customData);

    /// <summary>
    /// A callback that draws in place of a scene component's own Draw.
    /// </summary>
    public delegate void DrawCallback(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect);

    /// <summary>
    /// A one-time callback run around a scene update.
    /// </summary>
    public delegate void SceneUpdateCallback(SceneRoot root, object? customData);

    /// <summary>
    /// A one-time callback run around a scene fixed update.
    /// </summary>
    public delegate void SceneFixedUpdateCallback(FixedUpdater fixedUpdater, SceneRoot root, object? customData);

    /// <summary>
    /// A one-time callback run around scene input handling.
    /// </summary>
    public delegate void SceneInputCallback(Vector2 worldMouseLoc, SceneRoot root, object? customData);

    /// <summary>
    /// Handles a whole bucket of objects at once in place of calling each in turn (for example
    /// to spread them over threads): the objects are items[start] to items[start + count - 1].
    /// </summary>
    public delegate void CustomHandler<T>(T[] items, int start, int count);

    /// <summary>
    /// Reads one networked object's part of a state message.
    /// </summary>
    public delegate void ReadStateCallback(BinaryReader reader);

    /// <summary>
    /// Writes one networked object's part of a state message.
    /// </summary>
    public delegate void WriteStateCallback(BinaryWriter writer);
}
