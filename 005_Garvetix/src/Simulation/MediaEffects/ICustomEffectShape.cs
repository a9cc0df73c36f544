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
}
