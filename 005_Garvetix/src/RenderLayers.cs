namespace Garvetix;

/// <summary>
/// Each mask is 1 shifted left by its layer index, e.g. Grid 2 gives 4; keep the pairs in step.
/// </summary>
internal static class RenderLayers
{
    public const int   Ships    = 1;
    public const uint  ShipsMask    = 2;

    public const int   Grid     = 2;
    public const uint  GridMask     = 4;

    public const int   Background = 3;
    public const uint  BackgroundMask = 8;

    public const int   Underlays = 4;
    public const uint  UnderlaysMask = 16;

    public const int   Overlays = 5;
    public const uint  OverlaysMask = 32;

    /// <summary>The crew floating in space (found by their bounds through this layer).</summary>
    public const int   DebugDrawObjects = 6;
    public const uint  DebugDrawObjectsMask = 64;

    /// <summary>Salvage in space: the nugget batches and the space crew manager's pass.</summary>
    public const int   Junk     = 7;
    public const uint  JunkMask     = 128;
}
