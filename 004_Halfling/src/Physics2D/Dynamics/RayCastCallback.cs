using Halfling.Geometry;

namespace Halfling.Physics2D.Dynamics;

/// <summary>
/// Called for each fixture a world ray cast hits, with the hit point, the surface normal and the
/// fraction along the ray. Return -1 to ignore the fixture, 0 to end the cast, the fraction to
/// shorten the ray to this hit, or 1 to go on unchanged.
/// </summary>
public delegate float RayCastCallback(Fixture fixture, Vector2 point, Vector2 normal, float fraction);
