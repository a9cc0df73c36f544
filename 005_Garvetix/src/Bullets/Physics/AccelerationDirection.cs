/*
 * Four int-backed directions an acceleration can point along, with values 0 to 3.
 */
namespace Garvetix.Bullets.Physics;

internal enum AccelerationDirection : int
{
	Bullet = 0, Target = 1, Velocity = 2, FrameOfReferenceVelocity = 3
}
