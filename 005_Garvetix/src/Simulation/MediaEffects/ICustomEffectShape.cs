using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Custom shape for intersection tests and random sampling.
/// </summary>
internal interface ICustomEffectShape
{
    bool IntersectsWith(RotRect rr);

    bool IntersectsWith(Circle c);

    Vector2 FindClosestPoint(Vector2 point);

    Vector2 GetRandomPoint(Rand rand);

    /// <summary>
    /// The far end of the shape, for shapes that have one (a beam's end); others do not support it.
    /// </summary>
    Vector2 GetEndPoint() => throw new System.NotSupportedException($"{GetType().Name} has no end point.");
}
