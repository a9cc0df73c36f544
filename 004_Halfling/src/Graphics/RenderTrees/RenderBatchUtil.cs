using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// Static class that provides some specialized routines for helping with Render Batch operations.
/// </summary>
public static partial class RenderBatchUtil
{
    /// <summary>
    /// Determines if a clipping is needed for the specified values.
    /// </summary>
    /// <param name="leafBounds">The leaf bounds to render.</param>
    /// <param name="clipper">The clipping area.</param>
    public static bool NeedsClip(Rect? leafBounds, Rect? clipper)
    {
        if (clipper.HasValue)
        {
            if (leafBounds.HasValue)
            {
                // A leaf lying fully inside the clipper needs no clipping.
                return !clipper.Value.Contains(leafBounds.Value);
            }
            // Unknown bounds with a clipper present always clip.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Determines whether two render batches are compatible.
    /// </summary>
    /// <param name="ourClipper">Our batch's clipper.</param>
    /// <param name="leafBounds">The leaf bounds to check for clip compatibility.</param>
    /// <param name="theirClipper">Their batch's clipper.</param>
    public static bool AreClippersCompatible(Rect? ourClipper, Rect? leafBounds, Rect? theirClipper)
    {
        var needClipOur = NeedsClip(leafBounds, ourClipper);
        var needClipTheir = NeedsClip(leafBounds, theirClipper);
        // When neither side needs clipping, the clipper values themselves do not matter.
        if (!needClipOur && !needClipTheir)
        {
            return true;
        }
        if (needClipOur == needClipTheir)
        {
            // Both sides clip, so both clippers are non-null here and must be identical.
            return ourClipper!.Value.Equals(theirClipper!.Value);
        }
        // One side clips and the other does not, so the batches cannot merge.
        return false;
    }
}
