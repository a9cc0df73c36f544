/*
 * Stores a box as its lowest and highest corner and derives its size, centre, the union of two
 * boxes and an overlap test from them. It also converts both ways to Rect, with Left and Top as
 * the lower corner and Right and Bottom as the upper one.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Physics2D.Collision;

/// <summary>
/// An axis-aligned bounding box, given by its lowest and highest corner.
/// </summary>
public struct AABB {
    /// <summary>
    /// Width and Height assume LowerBound is at most UpperBound on both axes; otherwise they come
    /// out negative.
    /// </summary>
    public Vector2 LowerBound;
    public Vector2 UpperBound;

    public AABB(Vector2 lowerBound, Vector2 upperBound) {
        LowerBound = lowerBound;
        UpperBound = upperBound;
    }

    public readonly float Width => UpperBound.X - LowerBound.X;
    public readonly float Height => UpperBound.Y - LowerBound.Y;
    public readonly Vector2 Center => new Vector2((LowerBound.X + UpperBound.X) * 0.5f, (LowerBound.Y + UpperBound.Y) * 0.5f);

    /// <summary>
    /// The smallest box holding both boxes.
    /// </summary>
    public static AABB Combine(in AABB a, in AABB b) {
        // Takes the minimum and maximum per axis, so boxes that are apart still combine into one
        // box spanning the gap between them.
        return new AABB(
            new Vector2(MathF.Min(a.LowerBound.X, b.LowerBound.X), MathF.Min(a.LowerBound.Y, b.LowerBound.Y)),
            new Vector2(MathF.Max(a.UpperBound.X, b.UpperBound.X), MathF.Max(a.UpperBound.Y, b.UpperBound.Y)));
    }

    /// <summary>
    /// True when the boxes overlap or touch.
    /// </summary>
    public static bool TestOverlap(in AABB a, in AABB b) {
        // The comparisons use <=, so boxes sharing only an edge count as overlapping: x from 0 to
        // 1 and x from 1 to 2 pass.
        return a.LowerBound.X <= b.UpperBound.X && b.LowerBound.X <= a.UpperBound.X &&
               a.LowerBound.Y <= b.UpperBound.Y && b.LowerBound.Y <= a.UpperBound.Y;
    }

    public static implicit operator AABB(Rect rect) {
        return new AABB(new Vector2(rect.Left, rect.Top), new Vector2(rect.Right, rect.Bottom));
    }

    public static implicit operator Rect(AABB aabb) {
        return Rect.FromEdges(aabb.LowerBound.X, aabb.LowerBound.Y, aabb.UpperBound.X, aabb.UpperBound.Y);
    }
}
