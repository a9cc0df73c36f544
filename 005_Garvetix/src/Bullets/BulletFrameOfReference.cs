/*
 * Four int-backed frames a bullet can be measured against, with explicit values 0 to 3.
 */
namespace Garvetix.Bullets;

internal enum BulletFrameOfReference : int
{
	Grid = 0, Inherit = 1, Bullet = 2, HitObject = 3
}
