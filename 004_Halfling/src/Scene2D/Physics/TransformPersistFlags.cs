using System;

namespace Halfling.Scene2D.Physics
{
    /// <summary>
    /// Which parts of a node's transform a transform networker sends and applies.
    /// </summary>
    [Flags]
    public enum TransformPersistFlags
    {
        Location = 1,
        Rotation = 2,
        Scale = 4,
        Default = Location | Rotation
    }
}
