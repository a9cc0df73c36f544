namespace Garvetix;

/// <summary>
/// Render buckets of the sim's own passes that several classes share.
/// </summary>
internal static class RenderBuckets
{
    /// <summary>The crew floating in space, drawn in one batch by the sim's crew manager.</summary>
    public const int Crew = 3170;
}
